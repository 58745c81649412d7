/*
 * Builds and drives the HUD's player-to-player trade panel and the popup for incoming trade
 * invites. BuildTradePanel has to run first because it creates the controls that every later
 * method writes to. OpenTradePanel resets the offer state and caches the player's gear. Clicking
 * an item or changing the gold amount raises TradeOfferChanged with the full current offer.
 * UpdateTradeOffers then writes the other side's offer and both confirmation states back into the
 * panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using WorldOfDalnozoCraft.Net.Protocol;

namespace WorldOfDalnozoCraft.Ui;

public partial class Hud
{
    // --- Player-to-Player Trade Panel ---
    // Updated in place as the trade updates.

    private void BuildTradePanel(Control root)
    {
        _tradePanel = new Panel { Position = new Vector2(20, 140), CustomMinimumSize = new Vector2(400, 380) };
        _tradePanel.Visible = false;
        root.AddChild(_tradePanel);

        var vbox = new VBoxContainer { Position = new Vector2(12, 12), CustomMinimumSize = new Vector2(376, 356) };
        _tradePanel.AddChild(vbox);

        _tradeTitleLabel = new Label { Text = "Trade" };
        vbox.AddChild(_tradeTitleLabel);
        vbox.AddChild(new HSeparator());

        vbox.AddChild(new Label { Text = "Your offer - gold:" });
        var goldRow = new HBoxContainer();
        vbox.AddChild(goldRow);
        _tradeMyGoldBox = new SpinBox
        {
            MinValue = 0,
            MaxValue = 999999,
            Step = 1,
            CustomMinimumSize = new Vector2(140, 0),
        };
        // Any change to the gold value sends the whole offer again, not just a delta.
        _tradeMyGoldBox.ValueChanged += _ => PushTradeOffer();
        goldRow.AddChild(_tradeMyGoldBox);

        vbox.AddChild(new Label { Text = "Your items (click to offer/unoffer):" });
        var itemScroll = new ScrollContainer { CustomMinimumSize = new Vector2(376, 110) };
        vbox.AddChild(itemScroll);
        _tradeMyItemList = new VBoxContainer();
        itemScroll.AddChild(_tradeMyItemList);

        vbox.AddChild(new HSeparator());
        vbox.AddChild(new Label { Text = "Their offer:" });
        _tradeTheirOfferLabel = new Label { Text = "(nothing yet)", AutowrapMode = TextServer.AutowrapMode.WordSmart };
        vbox.AddChild(_tradeTheirOfferLabel);

        _tradeStatusLabel = new Label { Text = "" };
        vbox.AddChild(_tradeStatusLabel);

        var buttonRow = new HBoxContainer();
        vbox.AddChild(buttonRow);

        _tradeConfirmButton = new Button { Text = "Confirm Trade" };
        _tradeConfirmButton.Pressed += () => TradeConfirmRequested?.Invoke();
        buttonRow.AddChild(_tradeConfirmButton);

        var cancelButton = new Button { Text = "Cancel" };
        cancelButton.Pressed += () => TradeCancelRequested?.Invoke();
        buttonRow.AddChild(cancelButton);
    }

    public bool TradePanelVisible => _tradePanel.Visible;

    public void OpenTradePanel(string opponentName, List<GearItem> myGear, EquippedSlots myEquipped)
    {
        _tradeTitleLabel.Text = $"Trading with {opponentName}";
        _tradeMySelectedItemIds.Clear();
        _tradeMyGearCache = myGear;
        // Null slots are dropped, so the set holds only the ids of equipped items; it is used only
        // to add the "(equipped)" mark.
        _tradeMyEquippedIds = new HashSet<string>(
            new[] { myEquipped.Weapon, myEquipped.Armor, myEquipped.Trinket }.Where(s => s != null).Select(s => s!)
        );
        // SetValueNoSignal resets the gold to 0 without firing ValueChanged, so opening the panel
        // does not push an empty offer.
        _tradeMyGoldBox.SetValueNoSignal(0);
        _tradeTheirOfferLabel.Text = "(nothing yet)";
        _tradeStatusLabel.Text = "";
        RenderTradeItemList();
        ShowOnly(_tradePanel);
    }

    public void CloseTradePanel() => _tradePanel.Visible = false;

    private void RenderTradeItemList()
    {
        // QueueFree removes the old buttons at the end of the frame, so the new buttons are added
        // alongside them until then.
        foreach (var child in _tradeMyItemList.GetChildren()) child.QueueFree();
        foreach (var item in _tradeMyGearCache)
        {
            var selected = _tradeMySelectedItemIds.Contains(item.Id);
            var equippedMark = _tradeMyEquippedIds.Contains(item.Id) ? " (equipped)" : "";
            var button = new Button
            {
                Text = $"{(selected ? "☑" : "☐")} {item.Icon} {item.Name} [{item.Rarity}]{equippedMark}",
                ToggleMode = false,
            };
            // The id is copied into a local so each button's lambda holds its own item's id.
            var itemId = item.Id;
            button.Pressed += () =>
            {
                // Remove returns false when the id was not selected, so this toggles it: a
                // selected item is dropped and an unselected item is added.
                if (!_tradeMySelectedItemIds.Remove(itemId)) _tradeMySelectedItemIds.Add(itemId);
                // The whole list is rebuilt so that each button's ☑/☐ glyph matches the new
                // selection.
                RenderTradeItemList();
                PushTradeOffer();
            };
            _tradeMyItemList.AddChild(button);
        }
    }

    private void PushTradeOffer()
    {
        // The SpinBox value is a double cast to int, and ToList hands listeners a separate list
        // rather than the live selection set.
        TradeOfferChanged?.Invoke((int)_tradeMyGoldBox.Value, _tradeMySelectedItemIds.ToList());
    }

    public void UpdateTradeOffers(int theirGold, IReadOnlyList<string> theirItemNames, bool myConfirmed, bool theirConfirmed)
    {
        // For example, gold 0 with no items shows "(nothing yet)", while gold 0 with one item
        // "Sword" shows "🪙 0" and then "Sword" on the next line.
        _tradeTheirOfferLabel.Text = (theirGold == 0 && theirItemNames.Count == 0)
            ? "(nothing yet)"
            : $"🪙 {theirGold}" + (theirItemNames.Count > 0 ? "\n" + string.Join("\n", theirItemNames) : "");
        _tradeStatusLabel.Text =
            $"You: {(myConfirmed ? "✅ confirmed" : "not confirmed")}   ·   Them: {(theirConfirmed ? "✅ confirmed" : "not confirmed")}";
        // Only the button text changes; the button stays clickable after confirming.
        _tradeConfirmButton.Text = myConfirmed ? "Waiting..." : "Confirm Trade";
    }

    // --- Trade invite popup ---

    private void BuildTradeInvitePanel(Control root)
    {
        // Each choice hides the popup before it calls the callback that ShowTradeInvitePrompt
        // stored.
        _tradeInvitePanel = BuildPromptPopup(root, 490, out _tradeInviteLabel,
            ("Accept", () => { _tradeInvitePanel.Visible = false; _tradeInviteAccept?.Invoke(); }),
            ("Decline", () => { _tradeInvitePanel.Visible = false; _tradeInviteDecline?.Invoke(); }));
    }

    public void ShowTradeInvitePrompt(string fromName, Action onAccept, Action onDecline)
    {
        _tradeInviteLabel.Text = $"🤝 {fromName} wants to trade with you!";
        // A new prompt overwrites the callbacks of any earlier invite that was not answered.
        _tradeInviteAccept = onAccept;
        _tradeInviteDecline = onDecline;
        _tradeInvitePanel.Visible = true;
    }
}
