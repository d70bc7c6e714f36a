// Stand-in for the expansion's scripted gem spells (PoV): the spell a gem drops when its event
// happens (area damage and a look), the look sent to every client as a packet and shown there, the
// spell palette, the runner of spell coroutines, and client-side effects.
using System;
using System.Collections;
using System.Linq;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>Colour themes of spells; a look's tone is named after its theme.</summary>
    public enum DangerTheme { Plain, Fire, Frost, Lightning, Poison, Spirit }

    public static partial class SpellFx
    {
        /// <summary>The palette colour of a theme.</summary>
        public static Color Colour(DangerTheme theme) => theme switch
        {
            DangerTheme.Fire => new Color(1f, 0.45f, 0.1f),
            DangerTheme.Frost => new Color(0.45f, 0.75f, 1f),
            DangerTheme.Lightning => new Color(0.7f, 0.85f, 1f),
            DangerTheme.Poison => new Color(0.45f, 0.9f, 0.2f),
            DangerTheme.Spirit => new Color(0.95f, 0.95f, 0.8f),
            _ => new Color(0.6f, 0.6f, 0.6f)
        };
    }

    public static partial class Fx
    {
        /// <summary>Makes an effect on this client only, under the parent if one is given.</summary>
        public static GameObject Local(GameObject prefab, Vector3 position, Quaternion rotation, Transform parent)
        {
            var made = UnityEngine.Object.Instantiate(prefab, position, rotation);
            if (parent != null) made.transform.SetParent(parent, true);
            return made;
        }
    }
}

namespace PassiveTree.Gems
{
    /// <summary>What makes a gem drop its spell.</summary>
    public enum GemEvent { Hit, Kill }

    public static partial class DropSpells
    {
        /// <summary>Drops the gem's spell at the point: the damage to every other character within
        /// its radius and its look (sparks on a critical hit, a nova on a kill); a gem above the
        /// first level echoes the look once per extra level, half a second apart.</summary>
        public static void Run(Node node, GemEvent trigger, Player caster, bool critical, HitData.DamageTypes damage, Vector3 at)
        {
            if (node == null || caster == null) return;
            float radius = 2f + 0.5f * node.Level;
            foreach (var target in Character.GetAllCharacters().ToArray())
            {
                if (target == caster || target.IsDead() || Vector3.Distance(target.GetCenterPoint(), at) > radius) continue;
                var hit = new HitData { m_damage = damage, m_point = target.GetCenterPoint(), m_hitType = HitData.HitType.PlayerHit };
                hit.SetAttacker(caster);
                target.Damage(hit);
            }
            var look = trigger == GemEvent.Kill ? DropLooks.Look.Nova : critical ? DropLooks.Look.Sparks : DropLooks.Look.Burst;
            var tone = SpellLooks.ToneOf(damage);
            int count = look == DropLooks.Look.Sparks ? 3 + node.Level : 1;
            DropLooks.Play(look, at, Vector3.up, radius, tone, caster, 0f, at, 0f, count, radius / 2f, ZDOID.None, node.Id.GetStableHashCode());
            if (node.Level > 1) SpellLooks.Runner.Go(Echo(node.Level - 1, look, at, radius, tone, caster, count));
        }

        static IEnumerator Echo(int times, DropLooks.Look look, Vector3 at, float radius, SpellLooks.Tone tone, Player caster, int count)
        {
            for (int i = 1; i <= times; i++)
            {
                yield return new WaitForSeconds(0.5f);
                DropLooks.Play(look, at, Vector3.up, radius, tone, caster, 0f, at, 0f, count, radius / 2f, ZDOID.None, i);
            }
        }
    }

    public static partial class DropLooks
    {
        public enum Look { Burst, Nova, Sparks }
        const string Rpc = "PT_DropSpellLook";
        static ZRoutedRpc registered;

        /// <summary>Sends the look to every client (88 bytes; sparks add their seed); offline it is
        /// shown here.</summary>
        public static void Play(Look look, Vector3 at, Vector3 dir, float radius, SpellLooks.Tone tone, Character caster, float delay, Vector3 target, float speed, int count, float spread, ZDOID follow, int seed)
        {
            var package = new ZPackage();
            package.Write((int)look);
            package.Write(at);
            package.Write(dir);
            package.Write(radius);
            package.Write((int)tone);
            package.Write(caster != null ? caster.GetZDOID() : ZDOID.None);
            package.Write(delay);
            package.Write(target);
            package.Write(speed);
            package.Write(count);
            package.Write(spread);
            package.Write(follow);
            if (look == Look.Sparks) package.Write(seed);
            var rpc = ZRoutedRpc.instance;
            if (rpc == null)
            {
                package.SetPos(0);
                Show(package);
                return;
            }
            if (registered != rpc)
            {
                rpc.Register(Rpc, (_, received) => Show(received));
                registered = rpc;
            }
            rpc.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, package);
        }

        /// <summary>Shows a received look: its prefab ("PT_" + look + "Look") made on this client,
        /// once per count, scattered within the spread (sparks by their seed), in the palette colour
        /// of its tone.</summary>
        public static void Show(ZPackage package)
        {
            var look = (Look)package.ReadInt();
            var at = package.ReadVector3();
            package.ReadVector3();
            package.ReadSingle();
            var tone = (SpellLooks.Tone)package.ReadInt();
            package.ReadZDOID();
            package.ReadSingle();
            package.ReadVector3();
            package.ReadSingle();
            int count = package.ReadInt();
            float spread = package.ReadSingle();
            package.ReadZDOID();
            var random = new System.Random(look == Look.Sparks ? package.ReadInt() : 0);
            var prefab = ZNetScene.instance?.GetPrefab("PT_" + look + "Look");
            if (prefab == null) return;
            var colour = SpellFx.Colour((DangerTheme)tone);
            for (int i = 0; i < Math.Max(1, count); i++)
            {
                var offset = new Vector3((float)(random.NextDouble() * 2 - 1), 0f, (float)(random.NextDouble() * 2 - 1)) * spread;
                var made = Fx.Local(prefab, at + offset, Quaternion.identity, null);
                foreach (var system in made.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = system.main;
                    main.startColor = colour;
                }
                foreach (var light in made.GetComponentsInChildren<Light>(true)) light.color = colour;
            }
        }
    }

    public static partial class SpellLooks
    {
        /// <summary>The colouring of a look, after the theme of the same name.</summary>
        public enum Tone { Plain, Fire, Frost, Lightning, Poison, Spirit }

        /// <summary>The tone of the largest share of elemental, poison or spirit damage.</summary>
        internal static Tone ToneOf(HitData.DamageTypes damage)
        {
            var shares = new[] { (Tone.Fire, damage.m_fire), (Tone.Frost, damage.m_frost), (Tone.Lightning, damage.m_lightning), (Tone.Poison, damage.m_poison), (Tone.Spirit, damage.m_spirit) };
            var top = shares.OrderByDescending(s => s.Item2).First();
            return top.Item2 > 0f ? top.Item1 : Tone.Plain;
        }

        /// <summary>Runs spell coroutines on one hidden object that lives for the session.</summary>
        public sealed partial class Runner : MonoBehaviour
        {
            static Runner host;

            public static void Go(IEnumerator routine)
            {
                if (host == null) host = new GameObject("PT_SpellLooks").AddComponent<Runner>();
                host.StartCoroutine(routine);
            }
        }
    }
}
