// Stand-in for the game's skills: skill definitions and families, a body's skill slots with stock and recharge.
using System;
using UnityEngine;

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public Sprite icon;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
    }

    public class SkillFamily : ScriptableObject
    {
        public struct Variant
        {
            public SkillDef skillDef;
            public UnlockableDef unlockableDef;
        }

        public Variant[] variants = Array.Empty<Variant>();
        public uint defaultVariantIndex;

        public SkillDef defaultSkillDef => defaultVariantIndex < variants.Length ? variants[defaultVariantIndex].skillDef : null;
    }
}

namespace RoR2
{
    public class SkillLocator : MonoBehaviour
    {
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken;
            public string skillDescriptionToken;
            public Sprite icon;
        }

        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;
        public PassiveSkill passiveSkill;
        public GenericSkill[] AllSkills;

        public int GetSkillSlotIndex(GenericSkill skill) => skill ? Array.IndexOf(AllSkills ?? GetComponents<GenericSkill>(), skill) : -1;
    }

    // Stock refills by the skill's rechargeStock each time the stopwatch passes its recharge interval.
    public class GenericSkill : MonoBehaviour
    {
        public string skillName;
        public Skills.SkillFamily skillFamily;
        public Skills.SkillDef skillDef;
        public int stock;
        public int maxStock = 1;
        public float rechargeStopwatch;

        /// <summary>
        /// Returns the skill def's base interval unchanged, while the game's GenericSkill also
        /// scales it by the body's cooldown reductions, so items and buffs never shorten a recharge
        /// in this stub.
        /// </summary>
        public float finalRechargeInterval => skillDef ? skillDef.baseRechargeInterval : 0f;

        void Awake()
        {
            if (!skillDef && skillFamily) skillDef = skillFamily.defaultSkillDef;
            SetSkill(skillDef);
        }

        public void SetSkill(Skills.SkillDef newSkillDef)
        {
            skillDef = newSkillDef;
            maxStock = skillDef ? skillDef.baseMaxStock : 1;
            stock = maxStock;
            rechargeStopwatch = 0f;
        }

        void FixedUpdate()
        {
            if (!skillDef || stock >= maxStock)
            {
                rechargeStopwatch = 0f;
                return;
            }
            rechargeStopwatch += Time.fixedDeltaTime;
            if (rechargeStopwatch < finalRechargeInterval) return;
            rechargeStopwatch -= finalRechargeInterval;
            stock = Math.Min(maxStock, stock + skillDef.rechargeStock);
        }
    }
}
