/*
 * Gives concrete variable handlers a common lifecycle: InitializeAsync merges the template and
 * instance definitions, fills a typed definition from the parameter strings through
 * HandlerHelpers, and restores the typed state from JSON. Subclasses declare parameters with the
 * *Param helpers, check a filled definition in ValidateInternal and yield results from
 * ProcessVariableValue. Validate uses the same filling path as initialization, so a definition
 * that cannot be filled fails validation too.
 */
using System.Text.Json;
using Orleans.Streams;
using Telvalor.Techno.Contracts.Handler;

namespace Telvalor.Techno.Shared.Handler;

/// <summary>
/// Base of the variable handlers: fills the definition from the handler parameters and keeps the
/// handler state, which is stored as JSON in the object's operative state.
/// </summary>
public abstract class AbstractHandler<TDefinition, TState> : IVariableHandler
    where TDefinition : class, new()
    where TState : class, new()
{
    /// <summary>
    /// Both fields are replaced in InitializeAsync; before that they hold default-constructed
    /// objects.
    /// </summary>
    protected TDefinition _definition = new();
    protected TState _state = new();

    public abstract string HandlerKind { get; }
    public abstract HandlerParam[] HandlerParams { get; }
    public abstract int HandlerPriority { get; }
    public virtual string UniquenessGroupName => HandlerKind;
    public virtual bool IsVirtual => false;
    public string? VariableName { get; protected set; }

    protected string TechnoObjectName { get; private set; } = string.Empty;
    protected IStreamProvider StreamProvider { get; private set; } = null!;

    /// <summary>
    /// Stores the current state and lets the value go on.
    /// </summary>
    protected StateResult StateChangedResult => new(HandlerKind, VariableName!, JsonSerializer.Serialize(_state), true);

    public virtual Task InitializeAsync(HandlerInitializeData data)
    {
        // Merged first, so the typed definition and VariableName reflect instance overrides on top
        // of template values.
        var definition = MergeDefinitions(data.TemplatedDefinition, data.InstancedDefinition);
        _definition = CreateDefinition(definition);
        VariableName = definition.VariableName;
        TechnoObjectName = data.TechnoObjectName;
        StreamProvider = data.StreamProvider;

        var stateJson = data.GetHandlerState();
        // Missing or empty stored state, or JSON that deserializes to null, starts the handler
        // from a fresh TState.
        _state = string.IsNullOrEmpty(stateJson) ? new TState() : JsonSerializer.Deserialize<TState>(stateJson) ?? new TState();
        return Task.CompletedTask;
    }

    public HandlerDefinition MergeDefinitions(HandlerDefinition? templatedDefinition, HandlerDefinition? instancedDefinition)
    {
        // The instance definition supplies the non-parameter fields when present; the template's
        // are used only when there is no instance one.
        var source = instancedDefinition ?? templatedDefinition
                     ?? throw new ArgumentException("A templated or an instanced definition is required");
        // Template values are copied first, then instance values overwrite by name ignoring case:
        // template {Limit: 5, Mode: a} with instance {limit: 7} gives Limit 7, Mode a.
        var values = new Dictionary<string, string>(templatedDefinition?.HandlerParamValues ?? new(), StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in instancedDefinition?.HandlerParamValues ?? new())
            values[name] = value;

        return source with { HandlerParamValues = values };
    }

    public bool Validate(HandlerDefinition definition) => ValidateInternal(CreateDefinition(definition));

    protected abstract bool ValidateInternal(TDefinition definition);

    public abstract IAsyncEnumerable<IVariableHandlerResult> ProcessVariableValue(ProcessingVariableValue value);

    private TDefinition CreateDefinition(HandlerDefinition definition)
    {
        var result = new TDefinition();
        // Parameters missing from the values take their declared defaults, so every declared
        // parameter is set.
        HandlerHelpers.FillDefinition(HandlerParams, definition.HandlerParamValues, result);
        return result;
    }

    protected static HandlerParam BoolParam(string name, string defaultValue) => new(name, "bool", defaultValue);
    protected static HandlerParam IntegerParam(string name, string defaultValue) => new(name, "integer", defaultValue);
    protected static HandlerParam DoubleParam(string name, string defaultValue) => new(name, "double", defaultValue);
    protected static HandlerParam StringParam(string name, string defaultValue) => new(name, "string", defaultValue);
    protected static HandlerParam TimeSpanParam(string name, string defaultValue) => new(name, "timespan", defaultValue);

    /// <summary>
    /// A variable of another object, as "object.variable".
    /// </summary>
    protected static HandlerParam VariableReferenceParam(string name, string defaultValue) => new(name, "variablereference", defaultValue);
}
