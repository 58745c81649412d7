using System.Globalization;
using WorldKernel;
using WorldOfDalnozoCraft.Net.Protocol;
using WorldOfDalnozoCraft.Systems;

namespace GameServer;

/// <summary>A gear piece a hero owns: the item the wire shows plus the bonus it gives when worn.</summary>
public sealed record OwnedGear(GearItem Item, int Attack, int Defense, int Crit);

public sealed partial class World
{
    private static readonly string[] Rarities = ["common", "uncommon", "rare", "epic", "legendary"];
    private static readonly string[] Slots = ["weapon", "armor", "trinket"];
    /// <summary>The slot each of the shop's equip-once upgrades is worn in.</summary>
    private static readonly Dictionary<string, string> UpgradeSlots = new() { ["steel_sword"] = "weapon", ["iron_shield"] = "armor" };
    private int _lastGearId;

    /// <summary>A new piece for the slot; its one stat is twice its rarity tier (1 common .. 5 legendary).</summary>
    private OwnedGear NewGear(string slot, int tier, string? name = null, string? icon = null)
    {
        var rarity = Rarities[tier];
        var (noun, defaultIcon) = slot switch { "weapon" => ("Blade", "⚔️"), "armor" => ("Mail", "🛡️"), _ => ("Charm", "💍") };
        var item = new GearItem
        {
            Id = "g" + ++_lastGearId, Slot = slot, Rarity = rarity, Icon = icon ?? defaultIcon,
            Name = name ?? $"{CultureInfo.InvariantCulture.TextInfo.ToTitleCase(rarity)} {noun}",
        };
        var power = 2 * (tier + 1);
        return new OwnedGear(item, slot == "weapon" ? power : 0, slot == "armor" ? power : 0, slot == "trinket" ? power : 0);
    }

    /// <summary>A rarity tier drawn with the given weights (common first).</summary>
    private int RollTier(int[] weights)
    {
        var roll = _rng.Next(weights.Sum());
        for (var tier = 0; ; tier++)
            if ((roll -= weights[tier]) < 0) return tier;
    }

    private static OwnedGear? GearById(Hero hero, string? id) => hero.Gear.FirstOrDefault(g => g.Item.Id == id);

    /// <summary>The bonuses of the equipped pieces, summed; null where nothing adds to a stat.</summary>
    private static GearBonuses Bonuses(Hero hero)
    {
        var worn = new[] { hero.Equipped.Weapon, hero.Equipped.Armor, hero.Equipped.Trinket }
            .Select(id => GearById(hero, id)).OfType<OwnedGear>().ToList();
        int? Sum(Func<OwnedGear, int> stat) => worn.Sum(stat) is var s and > 0 ? s : null;
        return new GearBonuses { Attack = Sum(g => g.Attack), Defense = Sum(g => g.Defense), Crit = Sum(g => g.Crit) };
    }

    private GearUpdateMessage GearState(Hero hero) =>
        new() { Gear = hero.Gear.Select(g => g.Item).ToList(), Equipped = hero.Equipped, Bonuses = Bonuses(hero) };

    /// <summary>The vendor's stock at ShopCatalog prices, only within TradeRange of the vendor. An
    /// upgrade (no inventory key) becomes a worn gear piece.</summary>
    private void ShopBuy(Player p, ShopBuyMsg m)
    {
        var qty = Math.Max(1, m.Qty);
        var item = ShopCatalog.Items.FirstOrDefault(i => i.Id == m.ItemId);
        var refusal = ShopRefusal(p, m.VendorId, item)
            ?? (p.C.Gold < item!.Buy * qty ? $"Not enough gold: {item.Name} costs {item.Buy * qty}." : null);
        if (refusal != null)
        {
            Send(p, "shopResult", new ShopResultMessage { Ok = false, Message = refusal, Action = "buy", ItemId = m.ItemId });
            return;
        }
        p.C.Gold -= item!.Buy * qty;
        if (item.InvKey != null) p.C.Inventory[item.InvKey] = p.C.Inventory.GetValueOrDefault(item.InvKey) + qty;
        Send(p, "shopResult", new ShopResultMessage { Ok = true, Action = "buy", ItemId = item.Id, Qty = qty, Gold = p.C.Gold });
        if (item.InvKey != null) return;
        var gear = NewGear(UpgradeSlots[item.Id], 1, item.Name, item.Icon);
        p.Hero.Gear.Add(gear);
        Wear(p.Hero, gear);
        Send(p, "gearUpdate", GearState(p.Hero));
    }

    private void ShopSell(Player p, ShopSellMsg m)
    {
        var qty = Math.Max(1, m.Qty);
        var item = ShopCatalog.Items.FirstOrDefault(i => i.Id == m.ItemId);
        var refusal = ShopRefusal(p, m.VendorId, item)
            ?? (item!.Sell <= 0 || item.InvKey == null ? $"{item.Name} can't be sold."
            : p.C.Inventory.GetValueOrDefault(item.InvKey) < qty ? $"You don't have {qty} {item.Name}." : null);
        if (refusal != null)
        {
            Send(p, "shopResult", new ShopResultMessage { Ok = false, Message = refusal, Action = "sell", ItemId = m.ItemId });
            return;
        }
        p.C.Inventory[item!.InvKey!] -= qty;
        p.C.Gold += item.Sell * qty;
        Send(p, "shopResult", new ShopResultMessage { Ok = true, Action = "sell", ItemId = item.Id, Qty = qty, Gold = p.C.Gold });
    }

    private string? ShopRefusal(Player p, string? vendorId, ShopItem? item)
    {
        var vendor = Village.Vendors.FirstOrDefault(v => v.Id == vendorId);
        if (vendor == null) return "There is no such vendor.";
        if (item == null) return "The vendor doesn't sell that.";
        var distance = Math.Sqrt((p.X - vendor.X) * (p.X - vendor.X) + (p.Z - vendor.Z) * (p.Z - vendor.Z));
        return distance > Village.TradeRange + 1 ? $"Too far from {vendor.Name}." : null;
    }

    /// <summary>A recipe's cost comes out of the server's inventory; a gear recipe makes a piece of
    /// its slot, Uncommon or better, the others add what they give.</summary>
    private void Craft(Player p, CraftMsg m)
    {
        var recipe = CraftingRecipes.All.FirstOrDefault(r => r.Id == m.RecipeId);
        if (recipe == null || !CraftingRecipes.CanCraft(recipe, p.C.Inventory))
        {
            Send(p, "craftResult", new CraftResultMessage
            {
                Ok = false, RecipeId = m.RecipeId ?? "",
                Message = recipe == null ? "Unknown recipe." : $"Not enough materials: {CraftingRecipes.CostLabel(recipe)}.",
            });
            return;
        }
        foreach (var (item, count) in recipe.Cost) p.C.Inventory[item] -= count;
        if (recipe.Kind != "gear")
        {
            foreach (var (item, count) in recipe.Gives) p.C.Inventory[item] = p.C.Inventory.GetValueOrDefault(item) + count;
            Send(p, "craftResult", new CraftResultMessage { Ok = true, RecipeId = recipe.Id });
            return;
        }
        var gear = NewGear(recipe.Slot, RollTier([0, 60, 30, 10, 0]));
        p.Hero.Gear.Add(gear);
        var state = GearState(p.Hero);
        Send(p, "craftResult", new CraftResultMessage
        {
            Ok = true, RecipeId = recipe.Id, Item = gear.Item, Gear = state.Gear, Equipped = state.Equipped, Bonuses = state.Bonuses,
        });
    }

    private void Equip(Player p, EquipGearMsg m)
    {
        var gear = GearById(p.Hero, m.ItemId);
        if (gear == null) { Error(p, "error", "You don't own that item."); return; }
        Wear(p.Hero, gear);
        Send(p, "gearUpdate", GearState(p.Hero));
    }

    private static void Wear(Hero hero, OwnedGear gear)
    {
        var id = gear.Item.Id;
        _ = gear.Item.Slot switch
        {
            "weapon" => hero.Equipped.Weapon = id,
            "armor" => hero.Equipped.Armor = id,
            _ => hero.Equipped.Trinket = id,
        };
    }

    /// <summary>One point per level above 1, minus the ranks already picked.</summary>
    private static int SkillPoints(Hero hero) => Math.Max(0, hero.Character.Level - 1 - hero.Talents.Values.Sum());

    private void SpendTalent(Player p, SpendTalentMsg m)
    {
        var talent = Talents.For(p.C.ClassId).FirstOrDefault(t => t.Id == m.TalentId);
        var rank = p.Hero.Talents.GetValueOrDefault(m.TalentId ?? "");
        var refusal = talent == null ? "That talent is not one of your class's."
            : SkillPoints(p.Hero) == 0 ? "No skill points left - level up to earn more."
            : rank >= talent.MaxRanks ? $"{talent.Name} is already at its highest rank." : null;
        if (refusal != null) { Error(p, "talentError", refusal); return; }
        p.Hero.Talents[talent!.Id] = rank + 1;
        Send(p, "talentUpdate", new TalentUpdateMessage { Talents = p.Hero.Talents, SkillPoints = SkillPoints(p.Hero) });
    }
}
