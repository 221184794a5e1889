using MelbeNor.Utilities;

namespace MelbeNor.Tests.Utilities;

public class CrashScrubberTests
{
    [Fact]
    public void ForThisComputer_removes_this_users_profile_path_user_and_machine_names()
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var report = $"{Environment.UserName}@{Environment.MachineName} failed at {Path.Combine(profile, "app.log")}";

        var scrubbed = CrashScrubber.ForThisComputer().Scrub(report);

        Assert.Equal($"<user>@<machine> failed at {Path.Combine("%USERPROFILE%", "app.log")}", scrubbed);
    }

    [Fact]
    public void Scrub_matches_whole_words_in_any_case_and_both_path_separators()
    {
        var scrubber = new CrashScrubber("jane", "DESK-7", @"C:\Users\jane.CORP\");

        Assert.Equal("%USERPROFILE%\\a.txt file:%USERPROFILE%/b.txt by <user> on <machine>, janet kept",
            scrubber.Scrub(@"C:\Users\JANE.corp\a.txt file:C:/Users/jane.CORP/b.txt by Jane on desk-7, janet kept"));
        Assert.Null(scrubber.Scrub(null));
    }
}
