/*
 * Declares immutable records for repositories, workflows, a start form and run progress, plus one
 * mutable settings class; the records add no behavior beyond value equality and one ToString
 * override.
 */
using System.Collections.Generic;

namespace GitSync
{
    internal sealed record CloudRepo(string Repo, string Name, string Branch);
    internal sealed record CloudRepos(CloudRepo[] Repos);
    /// <summary>
    /// ToString returns only Name, so formatting this record shows the workflow name instead of the
    /// default record text.
    /// </summary>
    internal sealed record CloudWorkflow(string Name, string File) { public override string ToString() => Name; }
    internal sealed record CloudWorkflows(string[] Branches, string DefaultBranch, CloudWorkflow[] Workflows);
    internal sealed record CloudForm(string Repo, string Branch, string Workflow, string Sha, bool CanStart, string Reason, bool VersionInput, bool CodeInput, string DefaultVersion, string SourceVersion, string DefaultCode, string SourceCode, bool? PublishDefault);
    internal sealed record CloudRuns(CloudRun[] Runs);
    internal sealed record CloudJob(string Name, string Status, string Conclusion);
    internal sealed record CloudRun(string Id, string Branch, string Version, string Code, bool Publish, string Stage, bool Finished, string Conclusion, string Reason, long? RunId, string Url, int Completed, int Total, CloudJob[] Jobs);
    /// <summary>
    /// Property initializers give DeviceId an empty string and Projects an empty list, so neither
    /// is null unless later assigned.
    /// </summary>
    sealed class LegacySettings { public string DeviceId { get; set; } = ""; public List<Project> Projects { get; set; } = new(); public bool BackUpEdits { get; set; } }
}
