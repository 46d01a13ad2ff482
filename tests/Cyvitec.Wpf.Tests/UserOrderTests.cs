/*
 * Pins how the participant list is ordered. Role rank comes first, then an active event's rank,
 * then join time and a server-given order, with talkers optionally lifted to the top. UserOrder
 * remembers the previous result per channel slug, so repeated Sort calls keep tied rows in their
 * old places. Newcomers are held at the end for 2000 ms, and the remaining wait is reported in
 * NextRefreshDelay.
 */
using System.Linq;
using Cyvitec.Wpf;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cyvitec.Wpf.Tests;

public class UserOrderTests
{
    /// <summary>
    /// joinedAt is the join time that orders rows of equal rank.
    /// </summary>
    static JObject Person(string id, double joined, params string[] roles) =>
        new JObject { ["id"] = id, ["joinedAt"] = joined, ["roles"] = new JArray(roles) };

    static string Ids(System.Collections.Generic.IEnumerable<JObject> people) => string.Join(",", people.Select(p => (string)p["id"]));

    [Fact]
    public void RolesThenEventThenArrivalAndTalkingFirst()
    {
        var order = new UserOrder();
        var people = new[] {
            Person("plain", 1), Person("temp", 9, "temporary_operator"), Person("op", 8, "permanent_operator"),
            Person("gop", 7, "global_operator"), Person("mod", 6, "channel_moderator"), Person("host", 5, "host"),
            Person("late", 4), Person("second", 2, "channel_moderator") };
        // late has event rank 1 and plain has event rank 0.
        people[6]["eventActive"] = true; people[6]["eventStatus"] = new JObject { ["rank"] = 1, ["order"] = 0 };
        people[0]["eventActive"] = true; people[0]["eventStatus"] = new JObject { ["rank"] = 0, ["order"] = 5 };
        people[7]["transmitting"] = true;
        // host outranks everyone, followed by active event rows in event-rank order, then channel
        // moderators by join time, then global, permanent and temporary operators.
        Assert.Equal("host,plain,late,second,mod,gop,op,temp", Ids(order.Sort("ch", people, false, 0)));
        // With the third argument true, the transmitting row second moves to the top.
        Assert.Equal("second,host,plain,late,mod,gop,op,temp", Ids(order.Sort("ch", people, true, 1)));
        // An inactive event no longer counts, and scalar statuses are read as none.
        people[0]["eventActive"] = false; people[6]["eventStatus"] = 0;
        // plain and late lose their event place and fall behind every role holder, in join order.
        Assert.Equal("host,second,mod,gop,op,temp,plain,late", Ids(order.Sort("ch", people, false, 2)));
        // Every row was present from the first Sort, so no hold is pending.
        Assert.Null(order.NextRefreshDelay);
    }

    [Fact]
    public void EqualRanksKeepTheirPreviousPlace()
    {
        var order = new UserOrder();
        var a = Person("y", 1); var b = Person("b", 1, "channel_moderator");
        a["eventActive"] = true; a["eventStatus"] = new JObject { ["rank"] = 0 };
        // The active event puts y ahead of the moderator b.
        Assert.Equal("y,b", Ids(order.Sort("ch", new[] { b, a }, false, 0)));
        a["roles"] = new JArray("channel_moderator"); a["eventActive"] = false;
        // y and b now tie on role and join time. b would come first by id, so keeping y ahead
        // shows that the previous order decides.
        var c = Person("aa", 1, "channel_moderator");
        // y was ahead of b before and stays ahead; the newcomer aa is held at the end.
        Assert.Equal("y,b,aa", Ids(order.Sort("ch", new[] { c, b, a }, false, 10)));
    }

    [Fact]
    public void ArrivalIsHeldAtTheEndUntilTheHoldEnds()
    {
        var order = new UserOrder();
        // The first Sort on slug one takes both rows as resident.
        var people = new JArray { Person("z", 1), Person("host", 3, "host") };
        Assert.Equal("host,z", Ids(order.Sort("one", people.OfType<JObject>(), false, 0)));
        Assert.Null(order.NextRefreshDelay);
        people.Add(Person("host2", 5, "host"));
        people.Add(Person("mod", 6, "channel_moderator"));
        // host2 and mod arrive at time 100 and stay at the end despite their roles. The 2000 ms
        // hold ends at 2100.
        Assert.Equal("host,z,host2,mod", Ids(order.Sort("one", people.OfType<JObject>(), false, 100)));
        Assert.Equal(2000, order.NextRefreshDelay);
        // A held row does not move even when it talks.
        people[2]["transmitting"] = true;
        // At 1100 the hold still has 1000 ms left.
        Assert.Equal("host,z,host2,mod", Ids(order.Sort("one", people.OfType<JObject>(), true, 1100)));
        Assert.Equal(1000, order.NextRefreshDelay);
        // At 2100 the hold has ended: host2, who is talking, goes first, and mod and z take their
        // ranked places.
        Assert.Equal("host2,host,mod,z", Ids(order.Sort("one", people.OfType<JObject>(), true, 2100)));
        Assert.Null(order.NextRefreshDelay);
        // Leaving and coming back is a new arrival.
        people.RemoveAt(0);
        // Index 0 was z, so z is absent from this Sort.
        order.Sort("one", people.OfType<JObject>(), false, 2200);
        people.Add(Person("z", 1));
        Assert.EndsWith(",z", Ids(order.Sort("one", people.OfType<JObject>(), false, 2300)));
    }

    [Fact]
    public void NewSlugAndDestinationTakeEveryoneAsResident()
    {
        var order = new UserOrder();
        order.Sort("one", new[] { Person("z", 1) }, false, 0);
        // A different slug starts fresh, so host is not held as an arrival.
        Assert.Equal("host,z", Ids(order.Sort("two", new[] { Person("z", 1), Person("host", 2, "host") }, false, 10)));
        // The last argument true also takes the new mod as resident.
        Assert.Equal("host,mod,z", Ids(order.Sort("two", new[] { Person("z", 1), Person("host", 2, "host"), Person("mod", 3, "channel_moderator") }, false, 20, null, null, true)));
        Assert.Null(order.NextRefreshDelay);
    }

    [Fact]
    public void ProvisionalSelfStaysLastWithoutDeadlineThenLands()
    {
        var order = new UserOrder();
        var people = new[] { Person("resident", 1), Person("self", 10, "host") };
        // Passing self's id keeps that row last despite its host role, and no deadline is
        // reported.
        Assert.Equal("resident,self", Ids(order.Sort("ch", people, false, 0, null, "self", true)));
        Assert.Null(order.NextRefreshDelay);
        Assert.Equal("resident,self", Ids(order.Sort("ch", people, false, 9000, null, "self", true)));
        // Once the id is no longer passed, the normal 2000 ms hold starts from 10000.
        Assert.Equal("resident,self", Ids(order.Sort("ch", people, false, 10000)));
        Assert.Equal(2000, order.NextRefreshDelay);
        Assert.Equal("self,resident", Ids(order.Sort("ch", people, false, 12000)));
    }

    [Fact]
    public void DuplicateIdsAreListedOnce()
    {
        var order = new UserOrder();
        Assert.Single(order.Sort("ch", new[] { Person("x", 1), Person("x", 2) }, false, 0));
    }

    [Fact]
    public void ServerOrderCountsOnlyForItsChannel()
    {
        // rosterOrder counts only when rosterOrderChannel matches the slug or is absent. Strings
        // are parsed, and negative values read as 0.
        Assert.Equal(42, UserOrder.ServerOrder(new JObject { ["rosterOrder"] = 42, ["rosterOrderChannel"] = "test" }, "test"));
        Assert.Equal(0, UserOrder.ServerOrder(new JObject { ["rosterOrder"] = 42, ["rosterOrderChannel"] = "other" }, "test"));
        Assert.Equal(7, UserOrder.ServerOrder(new JObject { ["rosterOrder"] = "7" }, "test"));
        Assert.Equal(0, UserOrder.ServerOrder(new JObject { ["rosterOrder"] = -3 }, "test"));
        Assert.Equal(0, UserOrder.ServerOrder(new JObject(), "test"));
        // Ties in role and join time go to the lower server order.
        var order = new UserOrder();
        var first = new JObject { ["id"] = "b", ["joinedAt"] = 1, ["rosterOrder"] = 1, ["rosterOrderChannel"] = "test" };
        var second = new JObject { ["id"] = "a", ["joinedAt"] = 1, ["rosterOrder"] = 2, ["rosterOrderChannel"] = "test" };
        // b and a tie on role and join time, so rosterOrder 1 puts b first regardless of input
        // order.
        Assert.Equal("b,a", Ids(order.Sort("test", new[] { second, first }, false, 0)));
    }
}
