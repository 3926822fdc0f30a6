using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace CrewUpgrades
{
    /// <summary>
    /// IL helpers of the player and interaction transpilers. Matching hands on to the helpers of
    /// EquipmentUpgrades; insertions are recorded by index and applied in one pass.
    /// </summary>
    internal static class PlayerUpgradeIl
    {
        internal static List<CodeInstruction> Copy(IEnumerable<CodeInstruction> source) =>
            EquipmentUpgrades.Copy(source);

        internal static bool Field(CodeInstruction code, Type type, string name) =>
            EquipmentUpgrades.Field(code, type, name);

        internal static bool Float(CodeInstruction code, float value) =>
            EquipmentUpgrades.Float(code, value);

        internal static bool Method(CodeInstruction code, Type type, string name) =>
            EquipmentUpgrades.Method(code, type, name);

        internal static CodeInstruction Call(Type type, string name)
        {
            return new CodeInstruction(OpCodes.Call, type.GetMethod(name,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static));
        }

        /// <summary>
        /// Records instructions to insert right after index i; several calls for one index keep
        /// their call order.
        /// </summary>
        internal static void After(Dictionary<int, List<CodeInstruction>> insert, int i,
            params CodeInstruction[] codes)
        {
            List<CodeInstruction> group;
            if (!insert.TryGetValue(i, out group))
                insert[i] = group = new List<CodeInstruction>();
            group.AddRange(codes);
        }

        /// <summary>
        /// Labels and exception blocks stay on the original instruction, so branches into it still
        /// run the inserted code after it.
        /// </summary>
        internal static List<CodeInstruction> Apply(List<CodeInstruction> code,
            Dictionary<int, List<CodeInstruction>> insert)
        {
            List<CodeInstruction> result = new List<CodeInstruction>();
            for (int i = 0; i < code.Count; i++)
            {
                result.Add(code[i]);
                List<CodeInstruction> group;
                if (insert.TryGetValue(i, out group))
                    result.AddRange(group);
            }
            return result;
        }

        internal static bool IsLocalLoad(CodeInstruction code)
        {
            OpCode op = code.opcode;
            return op == OpCodes.Ldloc || op == OpCodes.Ldloc_S || op == OpCodes.Ldloc_0 ||
                   op == OpCodes.Ldloc_1 || op == OpCodes.Ldloc_2 || op == OpCodes.Ldloc_3;
        }
    }
}
