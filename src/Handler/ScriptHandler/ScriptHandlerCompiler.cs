/*
 * Compiles generated script source into an in-memory assembly with Roslyn. It loads that assembly
 * into its own collectible AssemblyLoadContext and creates ScriptHandler.ScriptExecutor from it as
 * an IScriptHandlerExecutor. Source is parsed from UTF-8 bytes and emitted with a portable PDB
 * that embeds the source text. The executor's constructor receives a project registry grain taken
 * from an Orleans grain factory resolved in a fresh service scope. Compile errors, load failures
 * and construction failures return false with error text instead of throwing.
 */
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;
using Microsoft.CodeAnalysis.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Telvalor.Techno.Contracts;
using Telvalor.Techno.Contracts.ProjectRegistry;

namespace Telvalor.Techno.Handler.ScriptHandler;

public class ScriptHandlerCompiler : IScriptHandlerCompiler
{
    /// <summary>
    /// Directory of the core library assembly with a trailing separator. Framework reference files
    /// are found here by name, and it also serves as the syntax tree and embedded text path.
    /// </summary>
    private static readonly string RootPath =
        Path.GetDirectoryName(typeof(object).Assembly.Location)
        + Path.DirectorySeparatorChar;

    /// <summary>
    /// Built once for all compilations. Besides framework assemblies, it references the contracts,
    /// Variant and Orleans assemblies, so generated code can implement IScriptHandlerExecutor and
    /// call grains.
    /// </summary>
    private static readonly IReadOnlyCollection<MetadataReference> References = new []
    {
        MetadataReference.CreateFromFile(typeof(Enumerable).GetTypeInfo().Assembly.Location),
        MetadataReference.CreateFromFile(ArraySegment<int>.Empty.ToList().GetType().Assembly.Location),
        MetadataReference.CreateFromFile(typeof(System.Collections.ArrayList).GetTypeInfo().Assembly.Location),
        MetadataReference.CreateFromFile(typeof(List<>).GetTypeInfo().Assembly.Location),
        MetadataReference.CreateFromFile(typeof(System.Runtime.GCSettings).GetTypeInfo().Assembly.Location),
        MetadataReference.CreateFromFile(typeof(object).Assembly.Location),
        MetadataReference.CreateFromFile(typeof(IScriptHandlerExecutor).Assembly.Location),
        MetadataReference.CreateFromFile(typeof(Variant).Assembly.Location),
        MetadataReference.CreateFromFile(typeof(Orleans.IGrainFactory).Assembly.Location),
        MetadataReference.CreateFromFile(Path.Combine(RootPath, "System.dll")),
        MetadataReference.CreateFromFile(Path.Combine(RootPath, "netstandard.dll")),
        MetadataReference.CreateFromFile(Path.Combine(RootPath, "System.Collections.dll")),
        MetadataReference.CreateFromFile(Path.Combine(RootPath, "System.Runtime.dll")),
    };

    private readonly ILogger<ScriptHandlerCompiler> _logger;
    private readonly IServiceProvider _serviceProvider;

    public ScriptHandlerCompiler(ILogger<ScriptHandlerCompiler> logger, IServiceProvider serviceProvider)
    {
        _logger = logger;
        _serviceProvider = serviceProvider;
    }

    public bool TryCompile(string sourceCode, out IScriptHandlerExecutor? executor, out string? errors)
    {
        try
        {
            // The "N" format gives 32 hex digits without hyphens. This name is reused for the
            // assembly, its load context and the PDB file name, so each compile gets distinct
            // names.
            var assemblyName = Guid.NewGuid().ToString("N");
            var encoding = Encoding.UTF8;

            var symbolsName = Path.ChangeExtension(assemblyName, ".pdb");
            var buffer = encoding.GetBytes(sourceCode.Trim());
            // canBeEmbedded must be true, or EmbeddedText.FromSource below rejects this
            // SourceText.
            var sourceText = SourceText.From(buffer, buffer.Length, encoding, canBeEmbedded: true);
            var syntaxTree = SyntaxFactory.ParseSyntaxTree(sourceText, path: RootPath);

            var compilation = CSharpCompilation.Create(assemblyName).WithOptions(
                new CSharpCompilationOptions(
                    OutputKind.DynamicallyLinkedLibrary,
                    optimizationLevel: OptimizationLevel.Release)).WithReferences(References).AddSyntaxTrees(syntaxTree);

            using MemoryStream ms = new(), pdbStream = new();
            {
                List<EmbeddedText> embeddedTexts = new();
                // Registered under the same path as the syntax tree, so the PDB carries the script
                // source for debugging.
                embeddedTexts.Add(EmbeddedText.FromSource(RootPath, sourceText));
                EmitOptions emitOptions = new(
                    debugInformationFormat: DebugInformationFormat.PortablePdb,
                    pdbFilePath: symbolsName);

                var emitResult = compilation.Emit(
                    peStream: ms,
                    pdbStream: pdbStream,
                    xmlDocumentationStream: null,
                    win32Resources: null,
                    manifestResources: null,
                    options: emitOptions,
                    embeddedTexts: embeddedTexts);

                // Diagnostics include every severity, so the error text lists warnings as well as
                // errors, one message per line.
                if (!emitResult.Success)
                {
                    _logger.LogInformation("Source code {SourceCode}", sourceCode);
                    var errorMessage = new StringBuilder();
                    foreach (var diagnostic in emitResult.Diagnostics)
                    {
                        _logger.LogWarning("Diagnostic message {@Diagnostic}", diagnostic);
                        errorMessage.AppendLine(diagnostic.GetMessage());
                    }

                    executor = null;
                    errors = errorMessage.ToString();
                    return false;
                }

                // Emit leaves both streams at their end, and LoadFromStream reads from the current
                // position, so both are rewound.
                ms.Seek(0, SeekOrigin.Begin);
                pdbStream.Seek(0, SeekOrigin.Begin);

                // Each script gets its own collectible context, which is unloaded once nothing uses
                // its executor any more.
                var assembly = new AssemblyLoadContext(assemblyName, isCollectible: true).LoadFromStream(ms, pdbStream);
                // The scope is disposed when the method returns; only the grain reference obtained
                // from it is passed on, always the grain keyed by Guid.Empty.
                using var scope = _serviceProvider.CreateScope();
                var grainFactory = scope.ServiceProvider.GetRequiredService<Orleans.IGrainFactory>();
                // The type name and public constructor signature must match the template's
                // namespace, class and single IProjectRegistryGrain parameter; the name match is
                // case-sensitive.
                var executorInstance = assembly.CreateInstance(
                    "ScriptHandler.ScriptExecutor",
                    false, BindingFlags.Instance | BindingFlags.Public, null, new object[]{ grainFactory.GetGrain<IProjectRegistryGrain>(Guid.Empty)},
                    null,
                    null);
                if (executorInstance is not IScriptHandlerExecutor typedExecutor)
                {
                    // Thrown inside the try, so it is caught below and reported as a false result.
                    throw new InvalidCastException($"invalid cast {executorInstance?.GetType()} to {typeof(IScriptHandlerExecutor)}");
                }

                executor = typedExecutor; 
                errors = null;
                return true;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unable to compile the code");
            // Unlike compile failures, errors here holds only the exception message.
            errors = ex.Message;
            executor = null;
            return false;
        }
    }
}
