/*
 * A survivor's model, built onto its body prefab. The model and its animations are files in the
 * plug-in's folder; this build reads no model format, so the body always gets a blank placeholder
 * model (a CharacterModel with one plain renderer and its own hurtbox) at the model's scale, and
 * says whether the files were there. The procedural animator and the cloth chains go on with it:
 * they pose whatever transforms the model has.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace GojoSatoruMod.Visuals
{
    internal sealed class MixamoCharacterModel
    {
        // A missing model shows as plain grey: obvious, and nothing else.
        private static readonly Color PlaceholderColour = new Color(0.6f, 0.6f, 0.6f, 1f);
        // The hurtbox sits at the height of a person's chest on a model of scale 1.
        private const float HurtBoxHeight = 1f;

        private readonly string name;
        private readonly string bundle;
        private readonly string prefix;
        private readonly float scale;
        private readonly string anim;

        internal MixamoCharacterModel(string name, string bundle, string prefix, float scale, string anim)
        {
            this.name = name;
            this.bundle = bundle;
            this.prefix = prefix;
            this.scale = scale;
            this.anim = anim;
        }

        internal JujutsuClothChains.Lattice ClothLattice { get; set; }

        // Replaces the donor's model (renderers, skins and hurtboxes with it) by this one.
        internal void BuildOnto(GameObject bodyPrefab)
        {
            var locator = bodyPrefab.GetComponent<ModelLocator>();
            if (!locator) locator = bodyPrefab.AddComponent<ModelLocator>();
            var modelBase = locator.modelBaseTransform;
            if (!modelBase)
            {
                modelBase = new GameObject("ModelBase").transform;
                modelBase.SetParent(bodyPrefab.transform, false);
                locator.modelBaseTransform = modelBase;
            }

            var donor = locator.modelTransform;
            var model = new GameObject("mdl" + name);
            model.transform.SetParent(modelBase, false);
            model.transform.localScale = Vector3.one * scale;

            var renderer = Placeholder(model.transform);
            var characterModel = model.AddComponent<CharacterModel>();
            characterModel.body = bodyPrefab.GetComponent<CharacterBody>();
            characterModel.baseRendererInfos = new[]
            {
                new CharacterModel.RendererInfo
                {
                    renderer = renderer,
                    defaultMaterial = renderer.sharedMaterial,
                    defaultShadowCastingMode = ShadowCastingMode.On,
                },
            };
            HurtBoxes(model, bodyPrefab.GetComponent<HealthComponent>());

            if (donor && donor != model.transform) UnityEngine.Object.DestroyImmediate(donor.gameObject);
            locator.modelTransform = model.transform;

            var direction = bodyPrefab.GetComponent<CharacterDirection>();
            if (direction && !direction.targetTransform) direction.targetTransform = modelBase;

            if (ClothLattice != null) model.AddComponent<JujutsuClothChains.Swing>().Lattice = ClothLattice;
            if (!bodyPrefab.GetComponent<GojoModelAnimator>()) bodyPrefab.AddComponent<GojoModelAnimator>();

            Report(bodyPrefab.name);
        }

        private MeshRenderer Placeholder(Transform model)
        {
            var mesh = new GameObject(prefix + "Placeholder");
            mesh.transform.SetParent(model, false);
            var renderer = mesh.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = new Material(Shader.Find("Standard"))
            {
                name = "mat" + name + "Placeholder",
                color = PlaceholderColour,
            };
            return renderer;
        }

        private static void HurtBoxes(GameObject model, HealthComponent health)
        {
            var box = new GameObject("HurtBox");
            box.transform.SetParent(model.transform, false);
            box.transform.localPosition = Vector3.up * HurtBoxHeight;
            var hurtBox = box.AddComponent<HurtBox>();
            var group = model.AddComponent<HurtBoxGroup>();
            hurtBox.healthComponent = health;
            hurtBox.hurtBoxGroup = group;
            group.hurtBoxes = new[] { hurtBox };
            group.mainHurtBox = hurtBox;
        }

        // A file that is there but cannot be read here is worth a warning; one that is missing is
        // the usual case in this build.
        private void Report(string body)
        {
            string modelFile = JujutsuAssetPaths.Find(bundle);
            string animFile = JujutsuAssetPaths.Find(anim);
            string line = $"model: placeholder body={body} name={name} scale={scale:0.##} " +
                $"file={(modelFile == null ? "missing" : bundle)} anim={(animFile == null ? "missing" : anim)}";
            if (modelFile != null || animFile != null)
                Plugin.Log.LogWarning(line + " reader=none");
            else
                Plugin.Log.LogInfo(line);
        }
    }

    internal static class JujutsuClothChains
    {
        // Bones whose names match Pattern swing as cloth: a matching bone under a parent that does
        // not match is pinned and starts a chain; its matching children hang from it.
        [Serializable]
        internal sealed class Lattice
        {
            public string Pattern;
            public Capsule[] Capsules;
        }

        // A limb the cloth cannot pass through: the segment between two named bones, thickened.
        [Serializable]
        internal sealed class Capsule
        {
            public string From;
            public string To;
            public float Radius;

            internal Capsule(string from, string to, float radius)
            {
                From = from;
                To = to;
                Radius = radius;
            }
        }

        // On the model. Each frame every link swings under gravity and the model's own motion, eases
        // back toward its rest pose, keeps its length from its parent and is pushed out of the
        // capsules; then each parent turns to point at where its link now hangs.
        internal sealed class Swing : MonoBehaviour
        {
            // Share of last frame's motion kept; the rest is lost to the air.
            private const float Damping = 0.9f;
            private const float Gravity = 6f;
            // Share of the way back to rest taken each frame; keeps sleeves from hanging dead.
            private const float Stiffness = 0.04f;

            public Lattice Lattice;

            // Every matching bone, parents before children; a link's parent index is -1 at a chain's root.
            private Transform[] bones;
            private int[] parents;
            private Quaternion[] rest;
            private Vector3[] now;
            private Vector3[] before;
            private readonly List<(Transform from, Transform to, float radius)> capsules =
                new List<(Transform from, Transform to, float radius)>();

            private void Start()
            {
                if (string.IsNullOrEmpty(Lattice?.Pattern))
                {
                    enabled = false;
                    return;
                }
                var all = GetComponentsInChildren<Transform>(true);
                var pattern = new Regex(Lattice.Pattern);
                var found = new List<Transform>();
                foreach (var bone in all)
                    if (pattern.IsMatch(bone.name)) found.Add(bone);
                bones = found.ToArray();
                parents = new int[bones.Length];
                rest = new Quaternion[bones.Length];
                now = new Vector3[bones.Length];
                before = new Vector3[bones.Length];
                for (int i = 0; i < bones.Length; i++)
                {
                    parents[i] = found.IndexOf(bones[i].parent);
                    rest[i] = bones[i].localRotation;
                    now[i] = before[i] = bones[i].position;
                }

                foreach (var capsule in Lattice.Capsules ?? new Capsule[0])
                {
                    var from = Array.Find(all, t => t.name == capsule.From);
                    var to = Array.Find(all, t => t.name == capsule.To);
                    if (from && to) capsules.Add((from, to, capsule.Radius));
                }
                enabled = bones.Length > 0;
            }

            private void Update()
            {
                float dt = Time.deltaTime;
                if (dt <= 0f) return;
                for (int i = 0; i < bones.Length; i++) bones[i].localRotation = rest[i];

                for (int i = 0; i < bones.Length; i++)
                {
                    var resting = bones[i].position;
                    int parent = parents[i];
                    if (parent < 0)
                    {
                        now[i] = resting;
                        continue;
                    }
                    var moved = (now[i] - before[i]) * Damping;
                    before[i] = now[i];
                    var next = Vector3.Lerp(now[i] + moved + Vector3.down * (Gravity * dt * dt), resting, Stiffness);
                    var link = next - now[parent];
                    if (link.sqrMagnitude > 0.000001f)
                        next = now[parent] + link.normalized * (resting - bones[parent].position).magnitude;
                    now[i] = Outside(next);
                }

                for (int i = 0; i < bones.Length; i++)
                {
                    if (parents[i] < 0) continue;
                    var parent = bones[parents[i]];
                    var was = bones[i].position - parent.position;
                    var wants = now[i] - parent.position;
                    if (was.sqrMagnitude > 0.000001f && wants.sqrMagnitude > 0.000001f)
                        parent.rotation = Quaternion.FromToRotation(was, wants) * parent.rotation;
                }
            }

            private Vector3 Outside(Vector3 point)
            {
                foreach (var (from, to, radius) in capsules)
                {
                    var a = from.position;
                    var ab = to.position - a;
                    float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(point - a, ab) / ab.sqrMagnitude) : 0f;
                    var away = point - (a + ab * t);
                    if (away.sqrMagnitude < radius * radius && away.sqrMagnitude > 0.000001f)
                        point = a + ab * t + away.normalized * radius;
                }
                return point;
            }
        }
    }
}
