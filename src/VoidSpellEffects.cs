/*
 * Marks spells cast through converted damage so that their visual effects get tinted, both on the
 * casting machine and on other clients. A prefix and finalizer pair around the spell-drop routine
 * sets the thread-static convertedCast flag and the shared VoidEffects.Tinting flag, then restores
 * both afterwards, even on exceptions. The look-sending method is rewritten so its one routed RPC
 * goes through SendLook, which appends an 8-byte trailer to the look packet. When a look is shown,
 * the presence of that trailer turns tinting on. Coroutines started during a tinted cast are
 * wrapped so every later step runs with the same flags, and any object spawned while Tinting is
 * true is marked.
 */
#nullable disable
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace BeyondUniques
{
    internal static class VoidSpellEffects
    {
        /// <summary>
        /// Size in bytes of a stock look packet. Sparks looks carry 4 extra bytes, so a stock
        /// packet is either 88 or 92 bytes.
        /// </summary>
        private const int LookPacketBytes = 88;
        /// <summary>
        /// Marker written after the stock payload. Because it is written as a long, it always adds
        /// exactly 8 bytes.
        /// </summary>
        private const long VioletTrailer = 0x3158_4656_5542;
        private static int sparksLook;
        /// <summary>
        /// Each thread keeps its own cast flag. The hooks save and restore it rather than clearing
        /// it, so a nested cast returns to the outer value.
        /// </summary>
        [ThreadStatic] private static bool convertedCast;

        internal static void Install(Harmony harmony)
        {
            Type drops = PovUniqueGear.TypeInPov("PassiveTree.Gems.DropSpells"), looks = PovUniqueGear.TypeInPov("PassiveTree.Gems.DropLooks");
            Type look = PovUniqueGear.TypeInPov("PassiveTree.Gems.DropLooks+Look"), tones = PovUniqueGear.TypeInPov("PassiveTree.Gems.SpellLooks+Tone"), runner = PovUniqueGear.TypeInPov("PassiveTree.Gems.SpellLooks+Runner"), fx = PovUniqueGear.TypeInPov("PassiveTree.Fx");
            // The look kind whose packets are 4 bytes longer. StockSize compares it against the
            // first int of each packet.
            sparksLook = Convert.ToInt32(Enum.Parse(look, "Sparks"));
            // Require matches the exact parameter list and return type, so a changed signature
            // throws here instead of patching a different overload.
            harmony.Patch(VoidTreeBridge.Require(drops, "Run", typeof(void), PovUniqueGear.TypeInPov("PassiveTree.Gems.Node"), PovUniqueGear.TypeInPov("PassiveTree.Gems.GemEvent"), typeof(Player), typeof(bool), typeof(HitData.DamageTypes), typeof(Vector3)), prefix: Hook("BeginCast"), finalizer: Hook("EndCast"));
            harmony.Patch(VoidTreeBridge.Require(looks, "Play", typeof(void), look, typeof(Vector3), typeof(Vector3), typeof(float), tones, typeof(Character), typeof(float), typeof(Vector3), typeof(float), typeof(int), typeof(float), typeof(ZDOID), typeof(int)), transpiler: Hook("RouteLook"));
            harmony.Patch(VoidTreeBridge.Require(looks, "Show", typeof(void), typeof(ZPackage)), prefix: Hook("BeginLook"), finalizer: Hook("EndLook"));
            harmony.Patch(VoidTreeBridge.Require(runner, "Go", typeof(void), typeof(IEnumerator)), prefix: Hook("KeepContext"));
            harmony.Patch(VoidTreeBridge.Require(fx, "Local", typeof(GameObject), typeof(GameObject), typeof(Vector3), typeof(Quaternion), typeof(Transform)), postfix: Hook("Spawned"));
        }

        private static HarmonyMethod Hook(string name)
        {
            return new HarmonyMethod(typeof(VoidSpellEffects), name);
        }

        /// <summary>
        /// Harmony injects arguments by position: __2 is Run's Player and __4 its damage types. The
        /// previous values of both flags go into __state so that EndCast can put them back.
        /// </summary>
        private static void BeginCast(Player __2, HitData.DamageTypes __4, out (bool, bool) __state)
        {
            __state = (convertedCast, VoidEffects.Tinting);
            convertedCast = VoidEffects.Converts(__2, __4);
            VoidEffects.Tinting = convertedCast;
        }

        /// <summary>
        /// Registered as a finalizer, so it also runs when Run throws and the flags never outlive
        /// the cast.
        /// </summary>
        private static void EndCast((bool, bool) __state)
        {
            (bool cast, bool tint) = __state;
            convertedCast = cast;
            VoidEffects.Tinting = tint;
        }

        /// <summary>
        /// Replaces the call to InvokeRoutedRPC with a static call to SendLook. The RPC instance
        /// stays on the stack as SendLook's first argument, so the stack shape is unchanged.
        /// Exactly one match is required; zero or several matches throw out of Install.
        /// </summary>
        private static IEnumerable<CodeInstruction> RouteLook(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = [.. instructions];
            MethodInfo send = VoidTreeBridge.Require(typeof(ZRoutedRpc), "InvokeRoutedRPC", typeof(void), typeof(long), typeof(string), typeof(object[]));
            MethodInfo route = AccessTools.DeclaredMethod(typeof(VoidSpellEffects), nameof(SendLook), [typeof(ZRoutedRpc), typeof(long), typeof(string), typeof(object[])]);
            int changed = 0;
            foreach (CodeInstruction op in code)
                if (op.Calls(send))
                {
                    // Call rather than Callvirt, because SendLook is static.
                    op.opcode = OpCodes.Call;
                    op.operand = route;
                    changed++;
                }
            if (changed != 1) throw new InvalidOperationException("PoV's shared spell-look send path changed.");
            return code;
        }

        private static void SendLook(ZRoutedRpc route, long peer, string name, object[] args)
        {
            // Only the broadcast look RPC (peer 0) whose single argument is a package is altered.
            // Every other call passes through unchanged.
            if ((convertedCast || VoidEffects.Tinting) && peer == 0 && name == "PT_DropSpellLook" && args.Length == 1 &&
                args[0] is ZPackage packet) AppendTrailer(packet);
            route.InvokeRoutedRPC(peer, name, args);
        }

        private static int StockSize(ZPackage packet)
        {
            // Reads the first int from position 0, so callers must restore the read position
            // afterwards. For example, a Sparks look gives 88 + 4 = 92; any other look gives 88.
            packet.SetPos(0); return LookPacketBytes + (packet.ReadInt() == sparksLook ? 4 : 0);
        }

        private static void AppendTrailer(ZPackage packet)
        {
            int pos = packet.GetPos();
            try
            {
                // Appends only when the size matches the stock layout exactly, so a packet that
                // already has a trailer, or has an unknown shape, is left alone.
                if (packet.Size() < LookPacketBytes || packet.Size() != StockSize(packet)) return;
                packet.SetPos(packet.Size()); packet.Write(VioletTrailer);
            }
            finally { packet.SetPos(pos); }
        }

        private static bool HasTrailer(ZPackage packet)
        {
            // A packet with a trailer is 96 to 100 bytes long. Anything outside that range is
            // rejected before the read position is touched.
            if (packet.Size() < LookPacketBytes + 8 || packet.Size() > LookPacketBytes + 12) return false;
            int pos = packet.GetPos();
            try
            {
                int stock = StockSize(packet);
                // Worked case: a Sparks packet with a trailer is 92 + 8 = 100 bytes, so a 96-byte
                // Sparks packet fails here.
                if (packet.Size() != stock + 8) return false;
                packet.SetPos(stock); return packet.ReadLong() == VioletTrailer;
            }
            finally { packet.SetPos(pos); }
        }

        private static void BeginLook(ZPackage __0, out bool __state)
        {
            __state = VoidEffects.Tinting;
            // Without a routed RPC instance, the local cast flags can turn tinting on. In every
            // case, a trailer on the incoming packet also does.
            VoidEffects.Tinting = ZRoutedRpc.instance == null && (convertedCast || __state) || HasTrailer(__0);
        }

        private static void EndLook(bool __state)
        {
            VoidEffects.Tinting = __state;
        }

        /// <summary>
        /// Coroutines started through Go keep running after Run has restored the flags. Wrapping
        /// the enumerator carries the cast's flags into those later steps.
        /// </summary>
        private static void KeepContext(ref IEnumerator __0)
        {
            if (__0 != null && (convertedCast || VoidEffects.Tinting))
                __0 = WithContext(__0, convertedCast, VoidEffects.Tinting);
        }

        private static void Spawned(GameObject __result)
        {
            // __result is the spawned instance. It is marked whenever tinting is on, including
            // inside wrapped coroutines.
            if (VoidEffects.Tinting) VoidEffects.Mark(__result);
        }

        /// <summary>
        /// Each MoveNext runs with cast and tint set, and the outer values are restored before
        /// yielding, so code running between frames sees its own flags. The outer finally disposes
        /// the wrapped job when the wrapper finishes or is disposed early.
        /// </summary>
        private static IEnumerator WithContext(IEnumerator job, bool cast, bool tint)
        {
            try
            {
                while (true)
                {
                    (bool outerCast, bool outerTint) = (convertedCast, VoidEffects.Tinting);
                    bool moved;
                    object current;
                    try
                    {
                        convertedCast = cast; VoidEffects.Tinting = tint;
                        moved = job.MoveNext();
                        current = moved ? job.Current : null;
                    }
                    finally { convertedCast = outerCast; VoidEffects.Tinting = outerTint; }

                    // Wrap any nested iterator so the whole burst keeps its lens.
                    if (!moved)
                        yield break;
                    // A CustomYieldInstruction also implements IEnumerator, but it must reach
                    // Unity unwrapped as a wait object, so it is excluded from wrapping.
                    yield return current is IEnumerator inner and not CustomYieldInstruction
                        ? WithContext(inner, cast, tint) : current;
                }
            }
            finally { (job as IDisposable)?.Dispose(); }
        }
    }
}
