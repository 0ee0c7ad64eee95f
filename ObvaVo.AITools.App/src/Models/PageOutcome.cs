/*
 * Pairs a submitted page with its project result and any error; either may be null.
 */
using System;
using BelveRia.SDK.Models.Project;

namespace ObvaVo.AITools.App.Models
{
    public record PageOutcome(PageSubmission Page, ProjectResult? Project, Exception? Error);
}
