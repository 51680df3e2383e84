/*
 * Answers whether the loaded KompasAPI7 interop assembly defines a given type, or a member of a
 * type, by reflection over that assembly. Each answer, including a negative one, is cached per
 * name for the life of the process, so repeated checks cost one dictionary lookup. Unavailable
 * builds the message shown when a check fails, naming MinimumMajorVersion and the connected major
 * version when it is known.
 */
using System.Collections.Concurrent;
using System.Reflection;

namespace Kompas.Mcp.Core.Interop;

/// <summary>Есть ли в подключённой интероп-сборке нужные типы и члены COM-API. Проверка идёт рефлексией
/// по загруженной сборке KompasAPI7, результаты кешируются.</summary>
public static class KompasCapabilities
{
    /// <summary>
    /// Only quoted in Unavailable messages; nothing here compares it with the connected version.
    /// </summary>
    public const int MinimumMajorVersion = 25;

    /// <summary>
    /// Referencing IApplication forces the interop assembly to load, so the first check needs that
    /// assembly to be resolvable.
    /// </summary>
    private static Assembly InteropAssembly => typeof(KompasAPI7.IApplication).Assembly;

    /// <summary>
    /// Types and members have separate caches, both with ordinal (case-sensitive) keys.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> TypeCache = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, bool> MemberCache = new(StringComparer.Ordinal);

    public static class Types
    {
        public const string Collisions = "KompasAPI7.ICollisions";
        public const string CheckGeometry = "KompasAPI7.ICheckGeometry";
        public const string FaceReplacer = "KompasAPI7.IFaceReplacer";
        public const string FaceResizer = "KompasAPI7.IFaceResizer";
        public const string FaceRemover = "KompasAPI7.IFaceRemover";
        public const string Scaling3D = "KompasAPI7.IScaling3D";
    }

    /// <summary>
    /// throwOnError is false, so an unknown name caches false instead of throwing.
    /// </summary>
    public static bool HasType(string fullName) =>
        TypeCache.GetOrAdd(fullName, name => InteropAssembly.GetType(name, throwOnError: false) != null);

    public static bool HasMember(string typeFullName, string memberName) =>
        MemberCache.GetOrAdd(typeFullName + "::" + memberName, _ =>
        {
            var type = InteropAssembly.GetType(typeFullName, throwOnError: false);
            // GetMember matches any member kind by exact name, and a missing type yields false.
            return type != null && type.GetMember(memberName).Length > 0;
        });

    /// <summary>Сообщение об отсутствующей возможности с указанием требуемой версии.</summary>
    public static string Unavailable(string capability, int majorVersion) =>
        majorVersion > 0
            ? $"{capability}: возможность появилась в КОМПАС v{MinimumMajorVersion}, а подключена " +
              $"v{majorVersion}."
            : $"{capability}: возможность требует КОМПАС v{MinimumMajorVersion} или новее, а версию " +
              "установленной системы определить не удалось (проверьте подключение через kompas_status).";
}
