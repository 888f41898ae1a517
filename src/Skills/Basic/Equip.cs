/*
 * Equips an inventory item. Begin resolves the item and fails early if it is missing or can't be
 * equipped. Tick then asks the body to equip it until the player reports it as equipped. While the
 * player is attacking or dodging, Tick waits instead of asking. It fails once the timeout passes
 * or when the game turns the request down.
 */
using AutoVerk.Engine;
using AutoVerk.Game;
using UnityEngine;

namespace AutoVerk.Skills.Basic
{
    /// <summary>
    /// Put an item in hand. While an attack or a dodge is still going the game won't take the request,
    /// so the skill waits for it to end, up to a timeout.
    /// </summary>
    public sealed class Equip : Primitive
    {
        /// <summary>
        /// Seconds of Elapsed before Tick gives up. This check runs before the busy test, so it
        /// also ends a run where the request was accepted but the item never showed as equipped.
        /// </summary>
        private const float Timeout = 3f;

        private readonly string _id;
        private ItemDrop.ItemData _item;

        public Equip(string itemId)
        {
            _id = itemId;
        }

        public Equip(ItemDrop.ItemData item)
        {
            _item = item;
            _id = Senses.ItemId(item);
        }

        protected override Result Begin()
        {
            Player player = Senses.Player;
            // A reference given to the constructor is used only while the inventory still contains
            // it. Otherwise, and always for the id-only constructor, the item is looked up by id.
            if (_item == null || !player.GetInventory().ContainsItem(_item))
            {
                _item = Senses.FindItem(_id);
            }
            if (_item == null)
            {
                return Result.Fail("not_found", "no " + _id + " in the inventory");
            }
            if (!_item.IsEquipable())
            {
                return Result.Fail("refused", _id + " can't be equipped");
            }
            // An item that is already equipped needs no Tick, so the skill succeeds at once.
            // Otherwise Running hands control to Tick.
            return player.IsItemEquiped(_item) ? Result.Success : Result.Running;
        }

        protected override Result Tick()
        {
            Player player = Senses.Player;
            if (player.IsItemEquiped(_item))
            {
                return Result.Success;
            }
            if (Elapsed > Timeout)
            {
                return Result.Fail("timeout",
                    string.Format("still busy after {0:0} s, {1} not equipped", Timeout, _id));
            }
            if (player.InAttack() || player.InDodge())
            {
                Status = "waiting to equip " + _id;
                return Result.Running;
            }
            // True only means the game took the request. Success is confirmed by IsItemEquiped on
            // a later tick, so a true result returns Running rather than Success.
            return Body.Equip(_item)
                ? Result.Running
                : Result.Fail("refused", "the game wouldn't equip " + _id);
        }

        public override string ToString()
        {
            return "equip " + _id;
        }
    }
}
