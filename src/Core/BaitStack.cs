namespace ValheimDeepWaters
{
    /// <summary>A stack of bait in the inventory: how many there are and the first item.</summary>
    internal sealed class BaitStack
    {
        public int Count;
        public ItemDrop.ItemData First;
        public string Name = "";
    }
}
