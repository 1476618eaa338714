namespace Toolkit720.Tests;

public class TelemetryParserTests
{
    // Replies as the TCP 4028 API gives them, keyed by command, as MinerProtocol.ReadOnlyAsync hands them on.
    private const string Replies = """
        {
          "version": {"STATUS":[{"STATUS":"S","Msg":"BMMiner versions"}],"VERSION":[{"Type":"Antminer S19k Pro","CompileTime":"Mon Jan 1 2024","BMMiner":"1.0.0","API":"3.1"}]},
          "summary": {"STATUS":[{"STATUS":"S"}],"SUMMARY":[{"GHS 5s":"120500.5","GHS av":119000,"Accepted":10,"Rejected":1,"Elapsed":3600}]},
          "stats": {"STATUS":[{"STATUS":"S"}],"STATS":[{"miner_count":3,"fan1":5400,"fan2":"5520","fan_3":0,"temp_pcb1":"55-58-61","temp_chip1":"70-72-74","temp2_2":"0,76"}]},
          "pools": {"STATUS":[{"STATUS":"S"}],"POOLS":[{"POOL":1,"URL":"stratum+tcp://b.example:3333","User":"w.2","Status":"Alive","Stratum Active":false},{"POOL":0,"URL":"stratum+tcp://a.example:3333","User":"w.1","Status":"Alive","Stratum Active":true}]},
          "devs": {"STATUS":[{"STATUS":"E","Msg":"Invalid command"}]}
        }
        """;

    [Fact]
    public void ReadsModelRatesTemperaturesFansPoolsAndAFailedCommand()
    {
        ToolkitLanguage.Set("ru");
        Miner miner = TelemetryParser.Parse("10.0.0.5", Replies)!;
        Assert.Equal("Antminer S19k Pro", miner.Model);
        Assert.Equal("Доступен", miner.Status);
        Assert.Equal(120.5005, miner.Live.CurrentThs!.Value, 4);
        Assert.Equal(119, miner.Live.AverageThs!.Value, 4);
        Assert.Equal("120.50 TH/s", miner.Hashrate);
        Assert.Equal(61, miner.Live.PcbTempMax);
        Assert.Equal(76, miner.Live.ChipTempMax);
        Assert.Equal(76, miner.Live.TempMax);
        Assert.Equal([5400d, 5520d, 0d], miner.Live.Fans.Select(f => f.Rpm!.Value));
        // The fan at 0 rpm counts as stopped even when no model is known.
        Assert.True(miner.Live.HasStoppedFan(null));
        Assert.Equal(["stratum+tcp://a.example:3333", "stratum+tcp://b.example:3333"], miner.Live.Pools.Select(p => p.Url));
        Assert.True(miner.Live.Pools[0].Active);
        Assert.Contains("devs: Invalid command", (string)miner.Metrics["ApiNotes"]!);
    }

    [Fact]
    public void ReadsNulTerminatedLinesAndGivesNullWithoutAKnownSection()
    {
        string lines = "{\"STATUS\":[{\"STATUS\":\"S\"}],\"VERSION\":[{\"Type\":\"Antminer T21\"}]}\0\n{\"STATUS\":[{\"STATUS\":\"E\",\"Msg\":\"x\"}]}\0";
        Assert.Equal("Antminer T21", TelemetryParser.Parse("10.0.0.6", lines)!.Model);
        Assert.Null(TelemetryParser.Parse("10.0.0.6", "{\"STATUS\":[{\"STATUS\":\"E\"}]}"));
        Assert.Null(TelemetryParser.Parse("10.0.0.6", "not json"));
    }
}
