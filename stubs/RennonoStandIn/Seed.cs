// Part of the stand-in for Rennono: a small working replacement used for development and tests, not Rennono itself.
namespace RennonoStandIn;

/// <summary>What the stand-in starts with: three accounts and three hubs, with fresh keys on every start.</summary>
internal static class Seed
{
    public static void Plant(World world)
    {
        foreach (var account in new[] { "alice", "bob", "carol" }) world.AddAccount(account);
        world.AddHub("alpha", fusion: false, members: ["alice", "bob", "carol"], central: ["carol"]);
        world.AddHub("beta", fusion: false, members: ["alice", "bob"], central: ["alice"]);
        world.AddHub("gamma", fusion: true, members: ["alice", "bob"], central: ["alice"], tenantFor: ["alice"]);
    }
}
