using BelveRia.SDK.Models.Project;

namespace ObvaVo.AITools.App.Models;

/// <summary>One page queued for AI takeoff: its image, the options to send and where it sits in the PDF.</summary>
public sealed record PageSubmission(string PageGuid, string ImagePath, ProjectOptions Options, int PageIndex, int PageRotation);
