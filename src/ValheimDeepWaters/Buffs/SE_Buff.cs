using UnityEngine;

namespace ValheimDeepWaters
{
    // A fishing buff's status effect. A chum buff remembers where it was cast: the bobber if there
    // is one, else ten metres in front of the character.
    internal sealed class SE_FishingBuff : StatusEffect
    {
        public Vector3 ChumPoint;

        public override void Setup(Character character)
        {
            base.Setup(character);
            var def = FishingBuffs.ByStatusName(m_name);
            if (def != null && def.Kind.Equals("Chum", System.StringComparison.OrdinalIgnoreCase))
            {
                ChumPoint = FishingController.CurrentBobberPosition()
                    ?? (character.transform.position + character.transform.forward * 10f);
            }
        }
    }
}
