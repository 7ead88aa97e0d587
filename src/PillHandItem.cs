/*
 * Lets a held pill be eaten once: Use consumes it, reports to the mod, fires the use event and
 * then removes the item.
 */
using UnityEngine;

namespace WhiteKnuckleThirdHandMod
{
    public class PillHandItem : HandItem
    {
        private bool consumed = false;

        public override void Initialize(Item i, ENT_Player.Hand h)
        {
            base.Initialize(i, h);
            consumed = false;
        }

        public override void Use()
        {
            if (consumed) return;
            // A refused pill is not marked consumed, so it can be tried again later.
            if (ThirdHandPillMod.Instance != null && !ThirdHandPillMod.Instance.CanEatMorePills) return;
            consumed = true;

            if (ThirdHandPillMod.Instance != null)
            {
                ThirdHandPillMod.Instance.OnPillEaten();
            }

            itemUseEvent?.Invoke();
            if (item != null)
            {
                item.Destroy(true);
            }
            else
            {
                RemoveItem();
            }
        }
    }
}
