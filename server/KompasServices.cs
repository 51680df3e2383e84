using Kompas.Mcp.Core;
using Kompas.Mcp.Core.Appearance;
using Kompas.Mcp.Core.Assemblies;
using Kompas.Mcp.Core.Conversion;
using Kompas.Mcp.Core.Diagnostics;
using Kompas.Mcp.Core.Documents;
using Kompas.Mcp.Core.Drawings;
using Kompas.Mcp.Core.Editing;
using Kompas.Mcp.Core.Embodiments;
using Kompas.Mcp.Core.Help;
using Kompas.Mcp.Core.Modeling;
using Kompas.Mcp.Core.Query;
using Kompas.Mcp.Core.Threading;
using Kompas.Mcp.Core.Validation;
using Kompas.Mcp.Core.Vision;

namespace Kompas.Mcp.Server;

/// <summary>Один диспетчер, одна сессия и по одной службе каждого вида — всё, что видят инструменты.</summary>
public sealed class KompasServices : IDisposable
{
    private KompasServices(ServerOptions options)
    {
        Dispatcher = new KompasDispatcher();
        Session = new KompasSession(options.Mode, options.AttachPid);
        Modeler = new PartModeler(Session, Dispatcher);
        Documents = new DocumentService(Session, Dispatcher);
        Drawings = new DrawingService(Session, Dispatcher);
        Snapshots = new SnapshotService(Session, Dispatcher);
        Appearance = new AppearanceService(Session, Dispatcher, Modeler);
        Holes = new HoleService(Session, Dispatcher, Modeler);
        Primitives = new PrimitiveService(Session, Dispatcher, Modeler);
        Threads = new ThreadService(Session, Dispatcher, Modeler);
        Variables = new VariableService(Session, Dispatcher);
        FeatureParameters = new FeatureParameterService(Session, Dispatcher);
        Inspection = new ModelInspectionService(Session, Dispatcher);
        Query = new QueryService(Session, Dispatcher);
        Sections = new SectionService(Session, Dispatcher);
        Selection = new SelectionService(Session, Dispatcher);
        Drawings2d = new Drawing2dService(Session, Dispatcher);
        Assemblies = new AssemblyService(Session, Dispatcher);
        Embodiments = new EmbodimentService(Session, Dispatcher);
        FaceEdits = new FaceEditService(Session, Dispatcher);
        SolidEdits = new SolidEditService(Session, Dispatcher);
        Conversion = new ConversionService(Session, Dispatcher);
        DrawingImport = new DrawingImportService(Session, Dispatcher);
        Validation = new ValidationService(Session, Dispatcher);
        AutoValidation = new AutoValidation(Validation);
        OperationLog = new OperationLog();
        Help = new HelpLibrary();
    }

    /// <summary>Собрать службы (без подключения к КОМПАС: оно — при первом вызове или kompas_connect).</summary>
    public static KompasServices Create(ServerOptions options) => new(options);

    public KompasDispatcher Dispatcher { get; }
    public KompasSession Session { get; }
    public PartModeler Modeler { get; }
    public DocumentService Documents { get; }
    public DrawingService Drawings { get; }
    public SnapshotService Snapshots { get; }
    public AppearanceService Appearance { get; }
    public HoleService Holes { get; }
    public PrimitiveService Primitives { get; }
    public ThreadService Threads { get; }
    public VariableService Variables { get; }
    public FeatureParameterService FeatureParameters { get; }
    public ModelInspectionService Inspection { get; }
    public QueryService Query { get; }
    public SectionService Sections { get; }
    public SelectionService Selection { get; }
    public Drawing2dService Drawings2d { get; }
    public AssemblyService Assemblies { get; }
    public EmbodimentService Embodiments { get; }
    public FaceEditService FaceEdits { get; }
    public SolidEditService SolidEdits { get; }
    public ConversionService Conversion { get; }
    public DrawingImportService DrawingImport { get; }
    public ValidationService Validation { get; }
    public AutoValidation AutoValidation { get; }
    public OperationLog OperationLog { get; }
    public HelpLibrary Help { get; }

    /// <summary>Сброс хендлов построения при смене документа (afterSwitch); вызывается в потоке диспетчера.</summary>
    public Action AfterSwitch => Modeler.ResetOnSta;

    /// <summary>
    /// Правка детали под авто-проверкой: снимок до (если есть ожидание), правка, затем сводка построения и вердикт
    /// ожидания дописываются к её ответу.
    /// </summary>
    public Task<string> EditAsync(BuildExpectation? expectation, Func<Task<string>> edit, CancellationToken ct) =>
        EditAsync(expectation, edit, message => message, _ => expectation, ct);

    /// <summary>
    /// Правка, ответ и ожидание которой известны только по её результату: снимок до — по заготовке
    /// <paramref name="capture"/> того же вида (авто-проверке от неё нужно лишь, читать ли габарит и грани), ответ
    /// <paramref name="message"/> и сверка после — по ожиданию <paramref name="expectation"/> из результата.
    /// </summary>
    public async Task<string> EditAsync<T>(BuildExpectation? capture, Func<Task<T>> edit, Func<T, string> message,
        Func<T, BuildExpectation?> expectation, CancellationToken ct)
    {
        var before = await AutoValidation.CaptureAsync(capture, ct);
        var result = await edit();
        return await AutoValidation.AnnotateAsync(message(result), expectation(result), before, ct);
    }

    public void Dispose()
    {
        try { Dispatcher.InvokeAsync(Session.Dispose).Wait(TimeSpan.FromSeconds(30)); }
        catch (AggregateException) { }
        Dispatcher.Dispose();
    }
}
