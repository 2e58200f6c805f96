using System;
using Godot;
using HorrorTag.Core;
using HorrorTag.Networking;
using HorrorTag.Updates;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    private sealed record SealMarker(Node3D Root, StandardMaterial3D Ember);

    private sealed class RitualCircleSurge
    {
        /// <summary>
        /// The ember instances and the loop in Present both depend on this count, so the two always
        /// stay in step.
        /// </summary>
        private const int EmberCount = 36;
        private readonly Node3D _rig;
        private readonly ShaderMaterial _floorMaterial;
        private readonly MultiMesh _embers;
        private readonly OmniLight3D _redLight;
        private float _charge;
        private float _completion;
        private bool _sawSealedGate;

        private const string FloorShader = """
shader_type spatial;
render_mode unshaded, blend_add, cull_disabled, depth_draw_never;

uniform float charge;
uniform float completion;
uniform float progress;

void fragment() {
    vec2 p = (UV - vec2(0.5)) * 2.12;
    float r = length(p);
    float angle = atan(p.y, p.x);
    float phase = fract(angle / 6.2831853 - TIME * 0.068 + 1.0);
    float trail = pow(1.0 - phase, 6.0);
    float rim = exp(-abs(r - 0.957) * 77.0);
    float inner = exp(-abs(r - 0.76 + 0.012 * sin(13.0 * angle + TIME * 1.1)) * 47.0);
    float marks = smoothstep(0.73, 0.97, cos(angle * 13.0 + r * 15.0));
    float arcs = charge * (rim * (0.20 + 0.65 * trail) + inner * marks * (0.20 + 0.35 * progress));
    float wave = exp(-abs(r - (1.0 - completion)) * 27.0) * sqrt(completion) * 0.85;
    ALBEDO = mix(vec3(0.55, 0.014, 0.006), vec3(1.0, 0.24, 0.08), trail * 0.62 + completion * 0.33);
    ALPHA = clamp(arcs + wave, 0.0, 1.0);
}
""";

        public RitualCircleSurge(Node3D circle, Action<Light3D> budgetLight)
        {
            _rig = new Node3D { Name = "RitualSurge", Visible = false };
            _floorMaterial = new ShaderMaterial { Shader = new Shader { Code = FloorShader } };
            circle.AddChild(_rig);

            _rig.AddChild(new MeshInstance3D {
                Mesh = new PlaneMesh { Size = Vector2.One * 6.5719995F },
                MaterialOverride = _floorMaterial,
                Position = Vector3.Up * 0.054F,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
            });

            _embers = new() {
                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                Mesh = new SphereMesh {
                    RadialSegments = 5,
                    Rings = 2,
                    Radius = 0.02F,
                    Height = 0.04F,
                    Material = new StandardMaterial3D {
                        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                        AlbedoColor = new Color("#ff6745")
                    }
                },
                InstanceCount = EmberCount,
                CustomAabb = new Aabb(new Vector3(-3.6F, 0, -3.6F), new Vector3(7.2F, 2.8F, 7.2F))
            };
            _rig.AddChild(new MultiMeshInstance3D {
                Multimesh = _embers,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
            });
            // Energy is written every frame in Present. The value set here only covers the time
            // before the first call.
            _redLight = new OmniLight3D {
                Name = "RitualRedLight",
                Position = Vector3.Up * 0.36F,
                LightColor = new Color("#e6854e"),
                OmniRange = 8.8F,
                OmniAttenuation = 1.9F,
                LightVolumetricFogEnergy = 0.95F,
                // The assembling circle is the room's intentional red fill source. Without a shadowmap
                // its Omni range saturates to white at full energy; with one, only the chair and the
                // standing circle read near, and the back wall a few metres away stays calm red.
                ShadowEnabled = true,
                ShadowBlur = 1.4F
            };
            _rig.AddChild(_redLight);
            // The light is registered with the light budget the caller supplies and is still owned
            // by the rig.
            budgetLight(_redLight);
        }

        public float Present(float delta, float time, float progress, bool holding, bool complete)
        {
            // A session's first report is the host's archive entering, which already lights every
            // rail and click on the circle. Only a report the host had not yet seen is a gate that
            // might have sealed since, so it is the only one allowed to dilate as completion.
            if (!complete) { _sawSealedGate = true; }
            else if (_sawSealedGate)
            {
                // Consume the flag so a later report that stays complete does not restart the
                // shockwave; the next incomplete report re-arms it.
                _sawSealedGate = false;
                // The shockwave starts at full strength and then drains toward zero, which in the
                // shader sweeps the wave ring inward from the rim to the centre.
                _completion = 1F;
            }
            // The rise (> 1 sim second) and decay (~0.43 s) keep hosts scrubbing the archive from
            // strobing the unshaded floor and its ember ring.
            _charge = Mathf.MoveToward(_charge, holding ? 0.58F + progress * 0.42F : 0F, delta * 2.1F);
            // Clamp at zero because completion is also used as a shader input and a light term,
            // and a negative value would dim the light below the charge alone.
            _completion = Math.Max(0F, _completion - delta * 1.05f);
            // The rig is hidden once both terms are effectively gone, so the shader, the embers
            // and the shadowed light cost nothing while the circle is idle.
            _rig.Visible = _charge > 0.005F || _completion > 0F;
            if (!_rig.Visible) { return 0F; }

            // Ember height and size follow whichever is stronger, so a seal shockwave still lifts
            // embers after the hold has been released.
            float life = Math.Max(_charge, _completion);
            _floorMaterial.SetShaderParameter("charge", _charge);
            _floorMaterial.SetShaderParameter("completion", _completion);
            _floorMaterial.SetShaderParameter("progress", progress);
            _redLight.LightEnergy = _charge * (1.05f + 0.23F * MathF.Sin(time * 2.15F))
                + _completion * 1.3F;

            for (int index = 0; index < EmberCount; index++)
            {
                // Each ember loops on its own 0..1 life. Index % 5 varies the speed, and the 0.618
                // stride staggers the start offsets so the ring never pulses in unison.
                float life01 = Mathf.PosMod(time * (0.38F + (index % 5) * 0.091F) + index * 0.618F, 1F);
                float angle = index * 2.4F + life01 * 0.45F + time * 0.1F;
                // Embers spawn just inside the 3.1 radius and drift inward as they age. For index
                // 3 at life01 = 1 the radius is 3.1 - (0.16 + 1.03) = 1.91.
                float radius = 3.1F - (0.16F + life01 * (0.55F + (index % 4) * 0.16F));
                float y = 0.055F + life01 * (0.63F + 0.046F * index) * life;
                // A sine over life01 is zero at birth and at death, so an ember grows from and
                // shrinks back to nothing instead of popping in or out.
                float fade = MathF.Sin(life01 * MathF.PI) * life;
                _embers.SetInstanceTransform(index, new Transform3D(
                    Basis.Identity.Scaled(new Vector3(fade * .7f, fade * (1.4f + (index % 4) * .37f), fade * .7f)),
                    new Vector3(MathF.Cos(angle) * radius, y, MathF.Sin(angle) * radius)));
            }

            return life;
        }
    }

    private sealed record RitualCircleVisual(RitualCircleChoice Choice, StandardMaterial3D Ember,
        StandardMaterial3D Ash, Node3D Wicks, RitualCircleSurge Surge);

    private sealed record RitualIntroShot(Vector3 Start, Vector3 End, Vector3 Focus,
        float Duration, float FieldOfView, float LightEnergy, string Title, string Location,
        string Direction);

    private sealed record RollingShutter(Node3D Leaf, Node3D Handle, ShaderMaterial Sheet,
        ShaderMaterial Slats, float Inward)
    {
        // Shared by the idle rest, the standing bow and the press, so any combination of the
        // three inputs lays the leaf farther over its own centre while its coil tightens in -z.
        public void Pose(float lift, float bow)
        {
            Leaf.Position = Vector3.Up * lift;
            Sheet.SetShaderParameter("bow", bow * Inward);
            Slats.SetShaderParameter("bow", bow * Inward);
            // Maps lift so that -0.91 gives arc 0 and 0.52 gives arc 1; this is the normalised
            // travel used to taper the bow.
            float arc = (lift + 0.91F) / 1.43F;
            // The squared falloff below means the handle takes the full bow at the rest lift and
            // none at either end of the travel.
            float falloff = 1F - arc * arc;
            Handle.Position = new Vector3(0F, -0.91F,
                Inward * (0.071F + bow * falloff * falloff));
        }
    }
}
