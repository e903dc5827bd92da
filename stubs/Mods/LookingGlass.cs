// Stand-in for the LookingGlass plug-in's stats display: a panel on each HUD with the stats of the body it follows, worked out every frame.
using System.Runtime.CompilerServices;
using BepInEx;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;

namespace LookingGlass
{
    [BepInPlugin("com.sample.lookingglass", "LookingGlass", "1.0.0")]
    public class LookingGlassPlugin : BaseUnityPlugin
    {
        readonly StatsDisplay.StatsDisplayClass statsDisplay = new StatsDisplay.StatsDisplayClass();

        void Update() => statsDisplay.CalculateStuff();
    }
}

namespace LookingGlass.StatsDisplay
{
    public class StatsDisplayClass
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CalculateStuff()
        {
            foreach (HUD hud in HUD.readOnlyInstanceList)
            {
                var body = hud.targetBodyObject ? hud.targetBodyObject.GetComponent<CharacterBody>() : null;
                if (!body || !hud.mainContainer) continue;
                var panel = hud.mainContainer.transform.Find("StatsDisplay");
                if (!panel)
                {
                    panel = new GameObject("StatsDisplay", typeof(RectTransform)).transform;
                    panel.SetParent(hud.mainContainer.transform, false);
                    panel.gameObject.AddComponent<TextMeshProUGUI>();
                }
                panel.GetComponent<TMP_Text>().text = $"Damage: {body.damage:0.#}\nSpeed: {body.moveSpeed:0.#}\nArmor: {body.armor:0.#}";
            }
        }
    }
}
