/*
 * Declares the seven upgrade kinds and a three-state purchase commit result. The terminal maps
 * menu numbers 1–7 to the kinds in their declaration order.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace CrewUpgrades
{
    public enum UpgradeKind
    {
        Stamina,
        ActionTraining,
        Strength,
        CarryWeight,
        Interaction,
        Equipment,
        CompanyRelations
    }

    internal enum PurchaseCommit
    {
        NotCommitted,
        Committed,
        Unknown
    }
}
