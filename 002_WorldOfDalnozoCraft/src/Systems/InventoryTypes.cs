namespace WorldOfDalnozoCraft.Systems;

// A vendor good: gold `Buy`/`Sell` prices, whether `Kind` is a stackable
// resource/consumable or an equip-once upgrade, the inventory key when it's
// stackable (`InvKey`), and a glyph `Icon` the shop UI can show per row.
public sealed record ShopItem(string Id, string Name, string Icon, string Kind, int Buy, int Sell, string? InvKey = null);

// Vendor stock: materials, consumables and one-off upgrades.
public static class ShopCatalog
{
    public static readonly ShopItem[] Items =
    {
        new("wood", "Wood", "🪵", "resource", 2, 1, "wood"),
        new("stone", "Stone", "🪨", "resource", 2, 1, "stone"),
        new("plank", "Planks", "🟫", "resource", 3, 1, "plank"),
        new("torch", "Torch", "🕯\uFE0F", "resource", 4, 2, "torch"),
        new("dirt", "Dirt", "🟤", "resource", 1, 1, "dirt"),
        new("sand", "Sand", "🟡", "resource", 1, 1, "sand"),
        new("leaves", "Leaves", "🍃", "resource", 1, 1, "leaves"),
        new("crystal", "Crystal", "💎", "resource", 14, 6, "crystal"),
        new("wheat", "Wheat", "🌾", "resource", 3, 1, "wheat"),
        new("berry", "Berries", "🍓", "resource", 3, 1, "berry"),
        new("health_potion", "Health Potion", "🧪", "consumable", 10, 5, "health_potion"),
        new("mana_potion", "Mana Potion", "🔮", "consumable", 8, 4, "mana_potion"),
        new("steel_sword", "Steel Sword", "🗡\uFE0F", "upgrade", 60, 0),
        new("iron_shield", "Iron Shield", "🛡\uFE0F", "upgrade", 50, 0),
    };
}
