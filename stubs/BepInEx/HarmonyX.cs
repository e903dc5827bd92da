// Stand-in for the two HarmonyX members BepInEx ships on top of Harmony: PatchAll(Type) and UnpatchSelf(), built on Lib.Harmony.
using System;
using System.Linq;
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        private const BindingFlags All = BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        public static void PatchAll(this Harmony harmony, Type type)
        {
            if (type.GetCustomAttributes(typeof(HarmonyPatch), true).Length > 0)
            {
                harmony.CreateClassProcessor(type).Patch();
                return;
            }
            // HarmonyX also applies method-level [HarmonyPatch] attributes of classes without a class-level one.
            foreach (MethodInfo method in type.GetMethods(All))
            {
                var infos = method.GetCustomAttributes(typeof(HarmonyPatch), true).Cast<HarmonyPatch>().Select(a => a.info).ToList();
                if (infos.Count == 0) continue;
                HarmonyMethod target = HarmonyMethod.Merge(infos);
                MethodBase original = Resolve(target) ?? throw new ArgumentException(
                    $"Undefined target method for patch method {type.FullName}.{method.Name}: {target.declaringType?.FullName}.{target.methodName}");
                var patch = new HarmonyMethod(method);
                // Only Harmony's four patch kinds are applied here. A method of any other kind,
                // such as a HarmonyX IL manipulator, is skipped without an error, while HarmonyX
                // applies it too.
                switch (Kind(method))
                {
                    case "Prefix": harmony.Patch(original, prefix: patch); break;
                    case "Postfix": harmony.Patch(original, postfix: patch); break;
                    case "Transpiler": harmony.Patch(original, transpiler: patch); break;
                    case "Finalizer": harmony.Patch(original, finalizer: patch); break;
                }
            }
        }

        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);

        // The kind comes from its attribute, else from Harmony's naming convention.
        private static string Kind(MethodInfo method)
        {
            if (method.IsDefined(typeof(HarmonyPrefix), true)) return "Prefix";
            if (method.IsDefined(typeof(HarmonyPostfix), true)) return "Postfix";
            if (method.IsDefined(typeof(HarmonyTranspiler), true)) return "Transpiler";
            if (method.IsDefined(typeof(HarmonyFinalizer), true)) return "Finalizer";
            return method.Name;
        }

        private static MethodBase Resolve(HarmonyMethod target)
        {
            Type type = target.declaringType;
            if (type == null) return null;
            switch (target.methodType ?? MethodType.Normal)
            {
                case MethodType.Getter: return AccessTools.DeclaredPropertyGetter(type, target.methodName);
                case MethodType.Setter: return AccessTools.DeclaredPropertySetter(type, target.methodName);
                case MethodType.Constructor: return AccessTools.DeclaredConstructor(type, target.argumentTypes);
                case MethodType.StaticConstructor: return AccessTools.DeclaredConstructor(type, target.argumentTypes, true);
                default:
                    if (target.methodName == null) return null;
                    return AccessTools.DeclaredMethod(type, target.methodName, target.argumentTypes)
                        ?? AccessTools.Method(type, target.methodName, target.argumentTypes);
            }
        }
    }
}
