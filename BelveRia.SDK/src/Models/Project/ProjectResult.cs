using System.Text.Json.Serialization;
using BelveRia.SDK.Models.Common;

namespace BelveRia.SDK.Models.Project;

/// <summary>
/// The outcome of a project: its predictions in normalised page space, the size of the image they
/// were found on and, when auto-scale was asked for, the detected scale.
/// </summary>
public class ProjectResult
{
    [JsonPropertyName("project_id")]
    public Guid ProjectId { get; set; }

    /// <summary>
    /// Created, InProgress, Complete or Failed.
    /// </summary>
    [JsonPropertyName("status")]
    public ProcessType Status { get; set; }

    /// <summary>
    /// Why the project failed; null otherwise.
    /// </summary>
    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("image_width")]
    public int ImageWidth { get; set; }

    [JsonPropertyName("image_height")]
    public int ImageHeight { get; set; }

    /// <summary>
    /// Null unless auto-scale was asked for and a scale was found.
    /// </summary>
    [JsonPropertyName("scale")]
    public TakeoffScale? Scale { get; set; }

    [JsonPropertyName("predictions")]
    public List<Prediction> Predictions { get; set; } = new();
}
