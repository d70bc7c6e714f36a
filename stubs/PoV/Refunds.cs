// Stand-in for the passive tree of the loot and passive-tree expansion (PoV): giving back an
// allocated node, the inverse of Progress.Allocate.
namespace PassiveTree
{
    public sealed partial class Progress
    {
        /// <summary>Frees an allocated node and takes its rows off the stats.</summary>
        public bool Refund(string node)
        {
            if (!allocated.Remove(node)) return false;
            if (Tree.Nodes.TryGetValue(node, out var found))
                foreach (Mod mod in found.Mods) Stats.Add(new Mod(mod.Stat, mod.Form, -mod.Value));
            return true;
        }
    }
}
