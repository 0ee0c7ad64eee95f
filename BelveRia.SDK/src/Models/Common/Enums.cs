using System.Text.Json.Serialization;

namespace BelveRia.SDK.Models.Common;

/// <summary>
/// Member names are written as JSON strings exactly as spelled. Renaming a member changes the wire
/// value.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ExistingWallsModes
{
    keep_all,
    remove_existing,
    only_existing,
    /// <summary>
    /// None here is a real string value, "None", not a null.
    /// </summary>
    None,
    /// <summary>
    /// Leaves the choice between keeping and removing existing walls to the service.
    /// </summary>
    Auto
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SelectedAI
{
    cocoai,
    cocoaiasync
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ColorTypes
{
    Black,
    White,
    Gray,
    None
}

/// <summary>
/// None is the default value for an uninitialised field.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ShapeTypes
{
    None,
    Square,
    Circle,
    Diamond,
    Triangle,
    Hexagon,
    Oval,
    Rectangle,
    Pentagon,
    Octagon,
    /// <summary>
    /// Default to Guard are linear wall tags; Line and DummyDesignQuery are count shapes.
    /// </summary>
    Default,
    Fence,
    Gate,
    Railing,
    Down,
    Guard,
    All,
    Line,
    DummyDesignQuery
}

/// <summary>
/// Mixes measurement kinds with job states. Inserting members changes numeric values but not the
/// string form.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ProcessType
{
    Area,
    Linear,
    DoubleWall,
    Count,
    Complete,
    Image,
    Unknown,
    Footprint,
    Failed,
    InProgress,
    Created,
    Window,
    Ceiling,
    /// <summary>
    /// The two area kinds: net (room) area and the building footprint.
    /// </summary>
    AreaNetArea,
    AreaFootprint
}
