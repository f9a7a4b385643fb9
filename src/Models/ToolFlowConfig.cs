namespace BellaLio.App.Models;

/// <summary>
/// Describes one guided tool: its identity and look, the steps ToolFlowPage runs in order, and the
/// models its model step offers. The registry lives in ToolFlows.Configs.
/// </summary>
public sealed class ToolFlowConfig
{
    /// <summary>Route id; equals the ToolFlows.Configs key.</summary>
    public string Id { get; set; } = "";
    /// <summary>API tool name; may contain spaces and differ from Id.</summary>
    public string ApiName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string IconGlyph { get; set; } = "";
    public string ColorHex { get; set; } = "";
    public IReadOnlyList<ToolFlowStepKind> Steps { get; set; } = [];
    public ModelFilterKind ModelFilter { get; set; }
    /// <summary>Label and placeholder of the generic Topic step; null uses the page defaults.</summary>
    public string? TopicLabel { get; set; }
    public string? TopicPlaceholder { get; set; }
    /// <summary>Faint motto shown at the end of every step; null or blank shows none.</summary>
    public string? Watermark { get; set; }
    /// <summary>Skips the steps and starts a Texiq chat session at once.</summary>
    public bool AutoChat { get; set; }
    /// <summary>The Topic step starts a Texiq chat directly instead of moving to the next step.</summary>
    public bool DirectTexiqChat { get; set; }
    /// <summary>Heading of a flow opened from another one (e.g. the StagePro live simulator).</summary>
    public string? Title { get; set; }
    /// <summary>Key of the launch context that holds the learner's input.</summary>
    public string? InputBindingKey { get; set; }
    /// <summary>Label of the generate step; empty when the flow has none.</summary>
    public string? GenerateStepLabel { get; set; }
    /// <summary>Scenario the session runs (e.g. "stagepro-live").</summary>
    public string? EngineScenarioId { get; set; }
    /// <summary>Extra options passed on with the flow's session start.</summary>
    public Dictionary<string, object> GenerateOptions { get; set; } = new();
}
