/*
 * Feeds XML replies straight to ResponseParser, with no service, to check status mapping,
 * tolerance of malformed optional values and rejection of missing mandatory ones.
 */
using ZalreNix;
using ZalreNix.Contracts;
using Xunit;

public class ResponseParserTests
{
    [Theory]
    [InlineData("Exposure/interrupt", MachineState.PrintingPaused)]
    [InlineData("Recoating (reset interrupt)", MachineState.PrintingPaused)]
    [InlineData("Calibrating", MachineState.Unknown)]
    public void StatusTextsMapToMachineStates(string status, MachineState expected)
    {
        MachineInfo info = new ResponseParser().ParseMachineStatusResponse("<machine><status>" + status + "</status></machine>");
        Assert.Equal(expected, info.MachineState);
        Assert.Equal(status, info.BrirariaStatus);
    }

    [Fact]
    public void AMalformedOptionalValueGivesNull()
    {
        JobInfo job = new ResponseParser().ParseMachineInfoResponse(
            "<machine><status>Exposure</status><currentjob><name>j</name><id>1</id>" +
            "<layercounttarget>many</layercounttarget><remainingtime>1:30</remainingtime></currentjob></machine>").CurrentJobInfo;
        Assert.Equal("1", job.BrirariaId);
        // "many" and "1:30" don't parse, so these optional fields come back null instead of
        // failing the whole parse.
        Assert.Null(job.TotalLayersCount);
        Assert.Null(job.RemainingTime);
    }

    [Fact]
    public void AMissingMandatoryValueIsAnUnexpectedResponse()
    {
        // Without an id element the current job lacks a mandatory value, which gives a
        // FatalException with UnexpectedResponse.
        FatalException error = Assert.Throws<FatalException>(() => new ResponseParser().ParseMachineInfoResponse(
            "<machine><status>Exposure</status><currentjob><name>j</name></currentjob></machine>"));
        Assert.Equal(FatalErrorCode.UnexpectedResponse, error.ErrorCode);
    }
}
