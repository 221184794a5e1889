using MelbeNor.Dcr;
using MelbeNor.Network;

namespace MelbeNor.Tests.Dcr;

public class DcrSubmitGateTests
{
    private static readonly LocalDcrDetail Sent = new() { OdooId = 5 };
    private static LocalDcrLine Line(string status) => new() { SyncStatus = status };

    [Fact]
    public void Submit_opens_only_for_a_sent_draft_with_every_row_synced_while_online()
    {
        Assert.True(DcrSubmitGate.Check(true, Sent, [Line("synced")], []).CanSubmit);

        Assert.Equal("Add at least one activity before submitting.", DcrSubmitGate.Check(true, Sent, [], []).Reason);
        Assert.Contains("2 items weren't accepted", DcrSubmitGate.Check(false, Sent, [Line("error")], [new LocalDcrPhoto { SyncStatus = "error" }]).Reason);
        Assert.Contains("offline", DcrSubmitGate.Check(false, Sent, [Line("synced")], []).Reason);
        Assert.Contains("Waiting", DcrSubmitGate.Check(true, Sent, [Line("pending")], []).Reason);
        Assert.Contains("Waiting", DcrSubmitGate.Check(true, new LocalDcrDetail(), [Line("synced")], []).Reason);
        Assert.Equal(new DcrSubmitCheck(false, null), DcrSubmitGate.Check(true, Sent with { State = LocalDcrDetail.StateSubmitted }, [Line("synced")], []));
    }
}

public class DcrErrorsTests
{
    [Fact]
    public void Connection_problems_are_retried_and_client_errors_are_refusals()
    {
        Assert.True(DcrErrors.IsConnectionProblem(new HttpRequestException()));
        Assert.True(DcrErrors.IsConnectionProblem(new OdooException("x", 503)));
        Assert.True(DcrErrors.IsConnectionProblem(new OdooException("x", 401)));
        Assert.False(DcrErrors.IsRefusal(new OdooException("x", 401)));
        Assert.True(DcrErrors.IsRefusal(new OdooException("x", 409)));
        Assert.False(DcrErrors.IsRefusal(new OdooException("x", 302)));
        Assert.True(DcrErrors.IsMissingRoute(new OdooException("x", 404)));
        Assert.Equal("The report was already submitted, so Caldafen didn't take this.", DcrErrors.RefusalMessage(new OdooException("x", 409)));
    }
}
