/*
 * Integration tests, one per handler kind (io quality check, scaling, limit, change,
 * rate-of-change, deviation and script alarms), that create an object with handler definitions,
 * feed it values and check stored values, active alarms and stream messages. Each test ends by
 * showing that an invalid definition of its kind is refused by validation. Tests run on the shared
 * silo with a fresh object name each, and stream checks filter by object name because the streams
 * are shared.
 */
using System.Runtime.Loader;
using Telvalor.Techno.Contracts;
using Telvalor.Techno.Contracts.Exchange;
using static Telvalor.Techno.Tests.Make;

namespace Telvalor.Techno.Tests;

[Collection("silo")]
public class HandlerTests
{
    private readonly SiloFixture _silo;

    public HandlerTests(SiloFixture silo) => _silo = silo;

    /// <summary>
    /// Tries to create an object that declares only x and carries the given handlers, and expects
    /// FluentValidation's exception.
    /// </summary>
    private Task Refused(string name, params Contracts.Handler.HandlerDefinition[] handlers)
        => Assert.ThrowsAnyAsync<FluentValidation.ValidationException>(() => Basic(_silo.Client, name, new[] { Var("x") }, handlers));

    [Fact]
    public async Task IoQualityCheckDropsValuesBelowTheBand()
    {
        var stock = await _silo.Listen<VariableMessage>("StockVariableStream", Guid.Empty);
        // With the quality check on, ">=" and band 192, a value is kept only when its quality is
        // at least 192.
        var grain = await Basic(_silo.Client, "io1", new[] { Var("x") },
            Def("io", "x", ("enablequalitycheck", "true"), ("comparisonvariant", ">="), ("signalqualityband", "192")));

        // Quality 0 is below the band, so the value is dropped entirely: no state exists
        // afterwards.
        await grain.SetVariableValue(new[] { Value("x", 1, quality: 0) });
        Assert.Null(await grain.GetVariableState("x"));
        // Quality 192 equals the band and passes ">=".
        await grain.SetVariableValue(new[] { Value("x", 2, quality: 192) });
        Assert.Equal(2, await grain.Number("x"));
        await Eventually.True(() => Task.FromResult(stock.Snapshot().Any(x => x.ObjectName == "io1")), "the good value is published");
        Assert.DoesNotContain(stock.Snapshot(), x => x.ObjectName == "io1" && x.Value.NumericValue == 1);

        // "=>" is not an accepted comparison, so the definition is refused.
        await Refused("io2", Def("io", "x", ("enablequalitycheck", "true"), ("comparisonvariant", "=>")));
    }

    [Fact]
    public async Task ScalingConvertsRoundsKeepsDeadbandAndClamps()
    {
        var range = new[] { ("max.raw", "100"), ("max.eu", "10"), ("max.euext", "10") };
        var grain = await Basic(_silo.Client, "scale1", new[] { Var("lin"), Var("sqrt"), Var("round"), Var("band"), Var("clamp") },
            Def("scaling", "lin", range),
            Def("scaling", "sqrt", range.Append(("conversionmode", "sqrt")).ToArray()),
            Def("scaling", "round", range.Append(("enablerounding", "true")).Append(("decimaldigits", "1")).ToArray()),
            Def("scaling", "band", range.Append(("valuedeadband", "1")).ToArray()),
            Def("scaling", "clamp", range.Append(("clamptoeu", "true")).ToArray()));

        // Worked values: lin 50 gives 5; sqrt 25 gives sqrt(25/100) × 10 = 5; round 33.333 gives
        // 3.3333, rounded to one digit 3.3; band's first value 50 gives 5; clamp 150 gives 15,
        // clamped to 10.
        await grain.SetVariableValue(new[] { Value("lin", 50), Value("sqrt", 25), Value("round", 33.333), Value("band", 50), Value("clamp", 150) });
        Assert.Equal(new double?[] { 5, 5, 3.3, 5, 10 }, new[]
        {
            await grain.Number("lin"), await grain.Number("sqrt"), await grain.Number("round"), await grain.Number("band"), await grain.Number("clamp")
        });

        // With a deadband of 1 engineering unit, 55 gives 5.5, only 0.5 away from the stored 5, so
        // 5 is kept.
        await grain.SetVariableValue(new[] { Value("band", 55) });
        Assert.Equal(5, await grain.Number("band"));
        // 70 gives 7, a change of 2 from 5, so it is taken.
        await grain.SetVariableValue(new[] { Value("band", 70) });
        Assert.Equal(7, await grain.Number("band"));

        // min.raw equal to max.raw leaves a raw span of zero and is refused.
        await Refused("scale2", Def("scaling", "x", ("min.raw", "100"), ("max.raw", "100"), ("max.eu", "10")));
        // decimaldigits 20 is refused even with scaling disabled, so rounding settings are checked
        // on their own.
        await Refused("scale3", Def("scaling", "x", ("enablescaling", "false"), ("enablerounding", "true"), ("decimaldigits", "20")));
    }

    [Fact]
    public async Task LimitAlarmRaisesOnceAndClearsForHiAndLo()
    {
        var alarms = await _silo.Listen<AlarmMessage>("AlarmStream", Guid.Empty);
        var grain = await Basic(_silo.Client, "limit1", new[] { Var("x"), Var("y") }, Def("limit_alarm", "x",
            ("hi.enable", "true"), ("hi.value", "80"), ("hi.message", "Too hot"),
            ("lo.enable", "true"), ("lo.value", "10"), ("lo.message", "Too cold")),
            Def("limit_alarm", "y", ("hi.enable", "true"), ("hi.value", "80"), ("valuedeadband", "2")));

        // 85 exceeds hi 80 and raises "Too hot"; 82 is still above 80, so it raises nothing new,
        // and 70 clears the alarm.
        await grain.SetVariableValue(new[] { Value("x", 85) });
        Assert.Equal("Too hot", Assert.Single(await grain.GetActiveAlarms()).Message);
        await grain.SetVariableValue(new[] { Value("x", 82) });
        await grain.SetVariableValue(new[] { Value("x", 70) });
        Assert.Empty(await grain.GetActiveAlarms());
        // 5 is below lo 10, so the low alarm is raised.
        await grain.SetVariableValue(new[] { Value("x", 5) });
        Assert.Equal("Too cold", Assert.Single(await grain.GetActiveAlarms()).Message);

        // Exactly three messages are expected (raise at 85, clear at 70, raise at 5), which shows
        // that 82 sent nothing.
        await Eventually.True(() => Task.FromResult(alarms.Snapshot().Count(x => x.SourceTechnoName == "limit1") == 3), "raise, clear, raise");
        Assert.Equal(new[] { AlarmMessage.Kind.Alarm, AlarmMessage.Kind.Ok, AlarmMessage.Kind.Alarm },
            alarms.Snapshot().Where(x => x.SourceTechnoName == "limit1").Select(x => x.AlarmKind));

        // With a deadband the alarm is raised past 82 and cleared only below 80.
        await grain.SetVariableValue(new[] { Value("y", 81) });
        // 81 is past 80 but not past 80 + 2, so no alarm is raised.
        Assert.DoesNotContain(await grain.GetActiveAlarms(), a => a.VariableName == "y");
        await grain.SetVariableValue(new[] { Value("y", 83) });
        // Once raised at 83, the alarm stays at 81 because that is still above 80.
        await grain.SetVariableValue(new[] { Value("y", 81) });
        Assert.Contains(await grain.GetActiveAlarms(), a => a.VariableName == "y");
        // 79 falls below 80, so the alarm clears.
        await grain.SetVariableValue(new[] { Value("y", 79) });
        Assert.DoesNotContain(await grain.GetActiveAlarms(), a => a.VariableName == "y");

        // The hi and lo limits are equal, so the definition is refused.
        await Refused("limit2", Def("limit_alarm", "x", ("hi.enable", "true"), ("hi.value", "10"), ("lo.enable", "true"), ("lo.value", "10")));
    }

    [Fact]
    public async Task ChangeAlarmSendsTheValueOutsideTheDeadband()
    {
        var alarms = await _silo.Listen<AlarmMessage>("AlarmStream", Guid.Empty);
        var grain = await Basic(_silo.Client, "change1", new[] { Var("x"), Var("y") },
            Def("change_alarm", "x", ("message", "Changed to $value")),
            Def("change_alarm", "y", ("message", "y is $value"), ("valuedeadband", "1")));

        // The first value of each variable raises a change alarm; $value in the message is
        // replaced by the value, giving "Changed to 5".
        await grain.SetVariableValue(new[] { Value("x", 5), Value("y", 5) });
        // 5.5 is only 0.5 from 5, inside y's deadband of 1, so no alarm is raised; 7 is 2 away, so
        // it raises one.
        await grain.SetVariableValue(new[] { Value("y", 5.5) });
        await grain.SetVariableValue(new[] { Value("y", 7) });
        // Measured from 7, the last value that raised an alarm.
        await grain.SetVariableValue(new[] { Value("y", 7.5) });
        // 9 is 1.5 from 7, so it raises an alarm; 7.5, only 0.5 from 7, raised none.
        await grain.SetVariableValue(new[] { Value("y", 9) });

        await Eventually.True(() => Task.FromResult(alarms.Snapshot().Count(x => x.SourceTechnoName == "change1") >= 4), "four changes");
        // The messages are sorted because their arrival order is not relied on; x's single message
        // shows that only its first value raised an alarm.
        Assert.Equal(new[] { "Changed to 5", "y is 5", "y is 7", "y is 9" },
            alarms.Snapshot().Where(x => x.SourceTechnoName == "change1").Select(x => x.Message).Order());
    }

    [Fact]
    public async Task RocAlarmComparesTheRatePerUnit()
    {
        // The same up limit is expressed per second for sec (1) and per minute for min (30).
        var grain = await Basic(_silo.Client, "roc1", new[] { Var("sec"), Var("min") },
            Def("roc_alarm", "sec", ("changesper", "sec"), ("up.enable", "true"), ("up.value", "1")),
            Def("roc_alarm", "min", ("changesper", "min"), ("up.enable", "true"), ("up.value", "30")));

        await grain.SetVariableValue(new[] { Value("sec", 0), Value("min", 0) });
        // The pause makes the next change spread over about one second.
        await Task.Delay(1000);
        // 0.6 per second: under 1 per second, but 36 per minute.
        await grain.SetVariableValue(new[] { Value("sec", 0.6), Value("min", 0.6) });
        // Only min is in alarm: 0.6 per second stays under 1 per second, but 36 per minute exceeds
        // 30.
        Assert.Equal(new[] { "min" }, (await grain.GetActiveAlarms()).Select(x => x.VariableName));

        // A rise of 100 in almost no time puts sec far above 1 per second, while min's alarm is
        // still active, so two alarms are expected.
        await grain.SetVariableValue(new[] { Value("sec", 100.6) });
        Assert.Equal(2, (await grain.GetActiveAlarms()).Count);
        await Task.Delay(500);
        // A rise of 0.1 over about 0.5 seconds is about 0.2 per second, below 1, so sec clears.
        await grain.SetVariableValue(new[] { Value("sec", 100.7) });
        Assert.DoesNotContain(await grain.GetActiveAlarms(), x => x.VariableName == "sec");
        // A value that stops rising clears the alarm too.
        await grain.SetVariableValue(new[] { Value("min", 0.6) });
        // min repeats 0.6, a rate of zero, so no alarm is left.
        Assert.Empty(await grain.GetActiveAlarms());

        // An up limit of 0 is refused.
        await Refused("roc2", Def("roc_alarm", "x", ("up.enable", "true"), ("up.value", "0")));
    }

    [Fact]
    public async Task DeviationAlarmRaisesMinorThenMajorAndClearsBoth()
    {
        var grain = await Basic(_silo.Client, "dev1", new[] { Var("x"), Var("y") }, Def("deviation_alarm", "x", ("target", "50"),
            ("minor.enable", "true"), ("minor.tolerance", "5"), ("minor.message", "minor"),
            ("major.enable", "true"), ("major.tolerance", "10"), ("major.message", "major")),
            Def("deviation_alarm", "y", ("target", "50"), ("valuedeadband", "2"), ("minor.enable", "true"), ("minor.tolerance", "5")));

        // 57 is 7 from target 50: past the minor tolerance 5 but within the major 10.
        await grain.SetVariableValue(new[] { Value("x", 57) });
        Assert.Equal(new[] { "minor" }, (await grain.GetActiveAlarms()).Select(x => x.Message));
        // 65 is 15 away, past both tolerances, so both alarms are active.
        await grain.SetVariableValue(new[] { Value("x", 65) });
        Assert.Equal(new[] { "major", "minor" }, (await grain.GetActiveAlarms()).Select(x => x.Message).Order());
        // 50 is on target, which clears both alarms.
        await grain.SetVariableValue(new[] { Value("x", 50) });
        Assert.Empty(await grain.GetActiveAlarms());

        // With a deadband the alarm is raised past a deviation of 7 and cleared only within 5.
        await grain.SetVariableValue(new[] { Value("y", 56) });
        Assert.Empty(await grain.GetActiveAlarms());
        // 58 (8 away) raises the alarm; 56 (6 away) is not within 5, so it stays active.
        await grain.SetVariableValue(new[] { Value("y", 58) });
        await grain.SetVariableValue(new[] { Value("y", 56) });
        Assert.Single(await grain.GetActiveAlarms());
        // 54 is 4 away, within 5, so the alarm clears.
        await grain.SetVariableValue(new[] { Value("y", 54) });
        Assert.Empty(await grain.GetActiveAlarms());

        // A major tolerance of 2 below the minor tolerance of 5 is refused.
        await Refused("dev2", Def("deviation_alarm", "x", ("minor.enable", "true"), ("minor.tolerance", "5"), ("major.enable", "true"), ("major.tolerance", "2")));
    }

    [Fact]
    public async Task ScriptTransformsNumbersAndTextsAndReadsOtherObjects()
    {
        // The source value is set first, so the third script can read 42 from it.
        var source = await Basic(_silo.Client, "scriptsrc", new[] { Var("level") });
        await source.SetVariableValue(new[] { Value("level", 42) });
        var grain = await Basic(_silo.Client, "script1", new[] { Var("n"), Var("s"), Var("other") },
            Def("script", "n", ("function", "return value * 2;")),
            Def("script", "s", ("kind", "String"), ("function", "return value.ToUpper();")),
            Def("script", "other", ("function", "var v = await GetVariableValueAsync(\"scriptsrc\", \"level\"); return v.NumericValue;")));

        // Setting other to 0 only triggers its script, whose result, 42, comes from scriptsrc and
        // not from the input.
        await grain.SetVariableValue(new[] { Value("n", 3), Text("s", "abc"), Value("other", 0) });

        Assert.Equal(6, await grain.Number("n"));
        Assert.Equal(new Variant("ABC"), (await grain.GetVariableState("s"))!.Value);
        Assert.Equal(42, await grain.Number("other"));
        // No assembly in the default load context may define ScriptHandler.ScriptExecutor, so
        // compiled script code must be loaded in another context.
        Assert.DoesNotContain(AssemblyLoadContext.Default.Assemblies, a => a.GetType("ScriptHandler.ScriptExecutor") != null);

        // An object name containing a double quote must not break the script, which still doubles
        // 4 to 8.
        var quoted = await Basic(_silo.Client, "script\"q", new[] { Var("n") }, Def("script", "n", ("function", "return value * 2;")));
        await quoted.SetVariableValue(new[] { Value("n", 4) });
        Assert.Equal(8, await quoted.Number("n"));

        // A script that does not compile is refused by validation.
        await Refused("script2", Def("script", "x", ("function", "return value +;")));
    }
}
