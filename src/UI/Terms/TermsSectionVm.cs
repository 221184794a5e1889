namespace MelbeNor.UI.Terms;

/// <summary>One titled block of the terms fine print.</summary>
internal sealed record TermsSectionVm(string Heading, string Body);
