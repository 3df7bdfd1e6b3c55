using UnityStandIn;
using Xunit;

public class TrainingRangeMeterTests
{
    [Fact]
    public void CountsDamageAndDpsFromTheFirstHit()
    {
        Engine.Boot();
        var meter = new TrainingRangeMeter(5f);
        Engine.Frames(60, 0.05f);            // 3 s idle before the first shot does not count
        meter.AddEnemyDamage(0f, true);      // zero damage neither counts nor starts the clock
        meter.AddEnemyDamage(100f, true);
        meter.AddEnemyDamage(50f, false);
        meter.AddSkillCast();
        meter.AddKill();

        Assert.Equal(1, meter.NormalHits);
        Assert.Equal(150f, meter.TotalDamage);
        Assert.Equal(1f / 3f, meter.SkillShare, 3);
        Assert.Equal(30f, meter.RecentDps, 3);       // the full 5 s window divides from the start
        Assert.Equal(150f, meter.AverageDps, 3);     // under 1 s elapsed counts as 1 s

        Engine.Frames(80, 0.05f);            // 4 s later: still inside the window
        Assert.Equal(30f, meter.RecentDps, 3);
        Assert.Equal(150f / 4f, meter.AverageDps, 2);
        Engine.Frames(40, 0.05f);            // 6 s later: the hits have left the window
        Assert.Equal(0f, meter.RecentDps);
        Assert.Equal(150f, meter.TotalDamage);
    }

    [Fact]
    public void NegativeHealAndDamageTakenCountAsZero()
    {
        Engine.Boot();
        var meter = new TrainingRangeMeter(0.1f);
        meter.AddHeal(-5f);
        meter.AddDamageTaken(-3f);
        meter.AddHeal(7f);
        Assert.Equal(7f, meter.Healed);
        Assert.Equal(0f, meter.DamageTaken);
    }
}
