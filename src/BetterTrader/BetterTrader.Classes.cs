using BepInEx;
using HarmonyLib;

namespace BetterTrader
{
    public enum ItemElementTypes { Trader, Player }
}
