using System.Text.Json.Serialization;
using BelveRia.SDK.Models.Common;

namespace BelveRia.SDK.Models.Project;

/// <summary>
/// What a project should detect on its page. Each flag asks for one kind of prediction; a shape or
/// colour left null is not sent, so the service keeps its own default for it.
/// </summary>
public class ProjectOptions
{
    [JsonPropertyName("linear")]
    public bool Linear { get; set; }

    [JsonPropertyName("double_wall")]
    public bool DoubleWall { get; set; }

    [JsonPropertyName("wall_type_shape")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ShapeTypes? WallTypeShape { get; set; }

    [JsonPropertyName("existing_wall")]
    public bool ExistingWall { get; set; }

    [JsonPropertyName("existing_wall_color")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ColorTypes? ExistingWallColor { get; set; }

    [JsonPropertyName("existing_walls_mode")]
    public ExistingWallsModes ExistingWallsMode { get; set; }

    [JsonPropertyName("footprint")]
    public bool Footprint { get; set; }

    [JsonPropertyName("net_area")]
    public bool NetArea { get; set; }

    [JsonPropertyName("ceiling")]
    public bool Ceiling { get; set; }

    [JsonPropertyName("ceiling_shape")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ShapeTypes? CeilingShape { get; set; }

    [JsonPropertyName("window")]
    public bool Window { get; set; }

    [JsonPropertyName("window_type_shape")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ShapeTypes? WindowTypeShape { get; set; }

    [JsonPropertyName("count")]
    public bool Count { get; set; }

    /// <summary>
    /// Asks the service to detect the drawing scale; the result then carries it in Scale.
    /// </summary>
    [JsonPropertyName("auto_scale")]
    public bool AutoScale { get; set; }

    /// <summary>
    /// When set, creation also opens an event stream for the project (its job id is the project
    /// id), so the caller can wait on events instead of polling the status.
    /// </summary>
    [JsonPropertyName("use_sse_service")]
    public bool UseSseService { get; set; }
}
