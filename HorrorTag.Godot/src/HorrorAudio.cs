/*
 * Builds game sound effects procedurally as 16-bit PCM in Godot AudioStreamWav objects. Each
 * public factory passes a duration and a per-sample lambda to Create. Create steps a seeded
 * xorshift generator once per frame, gives the lambda the time in seconds and a noise value in
 * [-1, 1], then clamps the result and packs it little-endian. Lambdas that keep filter state in
 * captured locals depend on Create calling them exactly once per frame in rising time order.
 * Pulse, ChainStrike and ExitChime supply shared strike and envelope shapes, and JumpscareSting
 * can re-encode its mono result as panned stereo.
 */
using System;
using Godot;
using System.Buffers.Binary;
using HorrorTag.Core;

namespace HorrorTag.Godot;

public static class HorrorAudio
{
    /// <summary>
    /// Frame rate for every stream. Create uses it to size buffers and as MixRate, and
    /// JumpscareSting uses it to turn byte offsets back into seconds.
    /// </summary>
    private const int SampleRate = 22050;

    public static AudioStreamWav FlareIgnition()
    {
        // Captured low-pass filter state. It is created fresh on each FlareIgnition call, so every
        // returned stream starts its filter from zero.
        var slowNoise = 0f;
        return Create(1.4f, (time, noise) =>
        {
            // Each frame moves the filter 5.2% toward the new noise. slowNoise becomes a dull
            // rumble, and noise minus slowNoise is the bright remainder used for crackle.
            slowNoise += (noise - slowNoise) * 0.052f;
            var crackle = 0.31f * MathF.Exp(-18f * time);
            // Burn ramps to full in about 53 ms (1/19 s), then falls as (1 - t/1.4)^0.8. Create
            // never passes a time equal to the duration, so the Pow base stays positive.
            var burn = 0.15f * MathF.Min(time * 19f, 1f) * MathF.Pow(1f - time / 1.4f, 0.8f);
            return (noise - slowNoise) * (crackle + burn) + slowNoise * burn;
        });
    }

    public static AudioStreamWav DepotAlarm()
    {
        return Create(2.42f, (time, noise) =>
        {
            // The modulo restarts the envelope every 0.68 s, about 3.56 times across 2.42 s; at
            // time 1.5 s the age is 0.14.
            var age = time % 0.68f;
            var envelope = MathF.Min(age * 86f, 1f) * MathF.Exp(-age * 6.7f);
            // Stays at 1 until the last 0.1 s, then falls linearly to zero at the buffer end.
            var tailFade = MathF.Min((2.42f - time) * 10f, 1f);
            var siren = MathF.Sin(2117.4336f * age) * 0.31f
                + MathF.Sin(4316.5483f * age) * 0.11f
                + MathF.Sin(6126.106f * age) * 0.07f;
            return tailFade * (envelope * siren + noise * 0.19f * MathF.Exp(-age * 44f));
        });
    }

    public static AudioStreamWav PipeBurst()
    {
        // Low-pass state for the steam; noise minus low is its high-passed part.
        var low = 0f;

        return Create(2.65f, (time, noise) =>
        {
            low += (noise - low) * 0.08f;
            // The tear decays at rate 44, so after 0.1 s it is down to about exp(-4.4), roughly
            // 1.2% of its start.
            var tear = MathF.Exp(-44f * time)
                * (0.48f * noise + 0.24f * MathF.Sin(1030.4424f * time));
            var rupture = MathF.Min(1f, time * 38f) * MathF.Pow(1f - time / 2.65f, 1.48f);
            // Steam mixes high-passed and low-passed noise with a tone whose pitch glides down
            // from 430 Hz over time.
            var steam = (noise - low) * 0.31f + low * 0.19f
                + MathF.Sin(MathF.Tau * (430f - 71f * time) * time) * 0.039f;
            return tear + rupture * steam;
        });
    }

    public static AudioStreamWav WetPressureKnock()
    {
        // Three decaying layers with different rates: the noise burst fades fastest (102), then
        // the ring (28), then the body tone (22).
        return Create(0.49f, (time, noise) =>
        {
            var pressure = noise * 0.31f * MathF.Exp(-time * 102f);
            var bodyResponse = MathF.Sin(892.21234f * time) * 0.48f * MathF.Exp(-time * 22f);
            var metalRing = (MathF.Sin(3053.6282f * time) * 0.19f + MathF.Sin(5799.3804f * time) * 0.09f)
                * MathF.Exp(-time * 28f);
            return pressure + bodyResponse + metalRing;
        });
    }

    public static AudioStreamWav WetPressureFlow()
    {
        // Two low-pass filters with different speeds fed by the same noise.
        var current = 0f;
        var splash = 0f;

        return Create(1.95f, (time, noise) =>
        {
            current += (noise - current) * 0.052f;
            // splash follows the noise about four times faster than current (0.21 against 0.052),
            // so it keeps more mid-range texture.
            splash += (noise - splash) * 0.21f;
            var rupture = MathF.Sin(772.8318f * time) * 0.16f * MathF.Exp(-time * 43f);
            var envelope = MathF.Min(1f, time * 31f) * MathF.Pow(1f - time / 1.95f, 0.49f);
            // Slow wobble in [-1, 1]; it varies the weight of the high-passed noise between 0.08
            // and 0.30.
            var turbulence = MathF.Sin(time * 34f + MathF.Sin(time * 79f) * 0.45f);
            return rupture + envelope * ((noise - current) * (0.19f + 0.11f * turbulence)
                + current * 0.41f + splash * 0.22f);
        });
    }

    public static AudioStreamWav WetPressureDrip()
    {
        // A downward-gliding tone plus noise, both under one decay at rate 45.
        return Create(0.4f, (time, noise) =>
            (noise * 0.17f + MathF.Sin(MathF.Tau * (460f - 260f * time) * time) * 0.32f)
            * MathF.Exp(-time * 45f));
    }

    public static AudioStreamWav Knock()
    {
        return Create(0.42f, (time, random) =>
            (MathF.Sin(728.8495f * time) * 0.52f + random * 0.25f)
            * MathF.Exp(-time * 27f));
    }

    public static AudioStreamWav FixtureDoubleKnock()
    {
        return Create(0.5f, (time, noise) =>
        {
            // The local function captures this frame's noise, so both strikes add the same noise
            // value at a given time; only age and weight differ.
            float Strike(float age, float weight)
            {
                var body = MathF.Sin(848.23004f * age) * 0.44f * MathF.Exp(-31f * age)
                    + noise * 0.36f * MathF.Exp(-105f * age);
                return weight * body;
            }

            // The second strike starts 0.16 s in at 77% weight. Before that its age is negative
            // and it adds nothing.
            var secondAge = time - 0.16f;
            return Strike(time, 1f) + (secondAge >= 0f ? Strike(secondAge, 0.77f) : 0f);
        });
    }

    public static AudioStreamWav VeilIntake()
    {
        var low = 0f;

        return Create(0.6f, (time, noise) =>
        {
            low += (noise - low) * 0.055f;
            var normalized = time / 0.6f;
            // Rises linearly with normalized time; the Min term cuts in only in the last 1/16 of
            // the sound. At normalized 0.97 the result is 0.97 * 0.48, about 0.47.
            var envelope = normalized * MathF.Min(1f, (1f - normalized) * 16f);
            var sweep = MathF.Sin(MathF.Tau * (190f + 160f * time) * time);
            return envelope * ((noise - low) * 0.31f + sweep * 0.13f);
        });
    }

    public static AudioStreamWav MournerInhale()
    {
        var breath = 0f;

        return Create(0.6f, (time, noise) =>
        {
            breath += (noise - breath) * 0.18f;
            // A half-sine across the 0.6 s, with an extra onset ramp over 1/12 s.
            var swell = MathF.Sin(MathF.PI * time / 0.6f) * MathF.Min(1f, time * 12f);
            // Amplitude flutter ranging between 0.4 and 1.0.
            var flutter = 0.7f + 0.3f * MathF.Sin(201.06194f * time);
            return swell * flutter * (breath * 0.66f + (noise - breath) * 0.13f);
        });
    }

    public static AudioStreamWav LatchRattle()
    {
        return Create(0.48f, (time, random) =>
        {
            var bolt = MathF.Exp(-time * 37f);
            // Rebound starts at 0.12 s and the wire at 0.215 s, each with its own decay. All three
            // envelopes scale the same contact signal.
            var rebound = time > 0.12f ? MathF.Exp(-(time - 0.12f) * 55f) * 0.68f : 0f;
            var wire = time > 0.215f ? MathF.Exp(-(time - 0.215f) * 78f) * 0.4f : 0f;
            var contact = MathF.Sin(4768.938f * time) * 0.14f
                + MathF.Sin(7627.787f * time) * 0.12f + random * 0.36f;
            return (bolt + rebound + wire) * contact;
        });
    }

    public static AudioStreamWav DoorJambImpact()
    {
        return Create(0.58f, (time, noise) =>
        {
            var panel = (MathF.Sin(433.5398f * time) * 0.49f + MathF.Sin(898.49554f * time) * 0.24f
                + MathF.Sin(1533.0973f * time) * 0.1f) * MathF.Exp(-time * 21f);
            var initialContact = noise * 0.37f * MathF.Exp(-time * 98f);
            // The echo starts 57 ms after the first contact and adds nothing before then.
            var delayedEcho = time - 0.057f;
            var secondaryContact = delayedEcho > 0f
                ? (noise * 0.14f + MathF.Sin(5742.8315f * delayedEcho) * 0.09f) * MathF.Exp(-delayedEcho * 37f)
                : 0f;
            return panel + initialContact + secondaryContact;
        });
    }

    public static AudioStreamWav DoorSoftCatch()
    {
        // A 0.18 s click of noise and two tones under a steep decay (rate 67).
        return Create(0.18f, (time, noise) =>
            (noise * 0.14f + MathF.Sin(2714.3362f * time) * 0.092f + MathF.Sin(7646.6367f * time) * 0.034f)
            * MathF.Exp(-time * 67f));
    }

    public static AudioStreamWav HangingChain()
    {
        return Create(1.12f, (time, random) =>
        {
            // Six strikes start at 0, 0.041, 0.117, 0.235, 0.39 and 0.64 s, with strength falling
            // from 1 to 0.14. ChainStrike returns 0 for each until it starts.
            var first = ChainStrike(time, random, 0f, 1f);
            var second = ChainStrike(time, random, 0.041f, 0.68f);
            var third = ChainStrike(time, random, 0.117f, 0.61f);
            var fourth = ChainStrike(time, random, 0.235f, 0.44f);
            var fifth = ChainStrike(time, random, 0.39f, 0.24f);
            var sixth = ChainStrike(time, random, 0.64f, 0.14f);
            // A fourth power of a sine is never negative, so it gates noise into short bursts
            // about every 73 ms (π/43 s).
            var ticking = random * 0.065f * MathF.Exp(-time * 4.3f)
                * MathF.Pow(MathF.Sin(time * 43f), 4f);

            return first + second + third + fourth + fifth + sixth + ticking;
        });
    }

    public static AudioStreamWav ServicePhoneBell()
    {
        return Create(0.78f, (time, noise) =>
        {
            var value = 0f;
            // Strikes start every 0.07 s, so the loop stops at the first strike not yet begun. At
            // time 0.2, strikes 0, 1 and 2 sound, and strike 3 (starting 0.21) breaks the loop.
            const int Strikes = 9;

            for (var strike = 0; strike < Strikes; strike++)
            {
                var age = time - strike * 0.07f;
                if (age < 0f)
                    break;

                // Even strikes use 844 Hz and odd strikes 1017 Hz.
                var frequency = strike % 2 == 0 ? 844f : 1017f;
                var tone = MathF.Sin(MathF.Tau * frequency * age) * 0.26f
                    + MathF.Sin(MathF.Tau * frequency * 2.42f * age) * 0.13f;
                var striker = noise * MathF.Exp(-age * 130f) * 0.19f;

                value += tone * MathF.Exp(-age * 17f) + striker;
            }

            return value;
        });
    }

    /// <summary>
    /// Returns one struck-metal contribution, delayed by start and scaled by strength, or 0 before
    /// start. The partials decay at rate 38 and the noise click at rate 172.
    /// </summary>
    private static float ChainStrike(float time, float noise, float start, float strength)
    {
        var age = time - start;
        if (age < 0f)
            return 0f;

        var metal = MathF.Sin(3097.6104f * age) * 0.21f + MathF.Sin(7395.309f * age) * 0.16f
            + MathF.Sin(14884.866f * age) * 0.078f;
        var contact = noise * 0.33f * MathF.Exp(-age * 172f);

        return strength * (metal * MathF.Exp(-age * 38f) + contact);
    }

    public static AudioStreamWav RitualCircleAwake()
    {
        return Create(3.1f, (time, random) =>
        {
            var lowBell = MathF.Sin(446.10617f * time) * 0.4f
                + MathF.Sin(MathF.Tau * (109f - 3.3f * time) * time) * 0.18f;
            // A slow sine wobbles the phase of the upper tone.
            var fracture = MathF.Sin(1495.3982f * time + 2f * MathF.Sin(time * 3.9f)) * 0.084f;
            // Ramps in over 0.4 s, then decays as (1 - t/3.1)^1.2. Max keeps the Pow base from
            // going negative.
            var envelope = MathF.Min(time * 2.5f, 1f) * MathF.Pow(MathF.Max(0f, 1f - time / 3.1f), 1.2f);
            return (lowBell + fracture + random * 0.025f) * envelope;
        });
    }

    public static AudioStreamWav WoodStrain()
    {
        return Create(1.3f, (time, random) =>
        {
            // Phase of a tone that glides downward, plus a sine wobble in phase.
            var phase = MathF.Tau * (159f * time - 31f * time * time)
                + MathF.Sin(time * 51f) * 1.4f;
            var fiber = MathF.Sin(phase) * 0.28f + random * 0.072f;
            // A half-sine over the 1.3 s, multiplied by a pulsing factor between 0.4 and 1.
            var envelope = MathF.Sin(time / 1.3f * MathF.PI) * (0.4f + 0.6f * MathF.Pow(MathF.Sin(time * 9f), 4f));
            return fiber * envelope;
        });
    }

    public static AudioStreamWav CupboardImpact()
    {
        return Create(0.53f, (time, random) =>
        {
            var body = MathF.Sin(615.7522f * time) * 0.45f + MathF.Sin(1112.1238f * time) * 0.22f;
            // The rattle starts 62 ms in and is silent before then.
            var rattleEnvelope = time > 0.062f ? MathF.Exp(-(time - 0.062f) * 30f) : 0f;
            var rattle = MathF.Sin(5359.557f * time) * 0.12f + random * 0.18f;

            // Sums the body tone, an initial noise hit decaying at rate 83, and the delayed
            // rattle.
            return body * MathF.Exp(-time * 15f) + random * 0.4f * MathF.Exp(-time * 83f) + rattleEnvelope * rattle;
        });
    }

    public static AudioStreamWav ShutterLift()
    {
        var rumble = 0f;

        return Create(0.91f, (time, random) =>
        {
            // Low-pass rumble; random minus rumble is the rough upper part.
            rumble += (random - rumble) * 0.1f;
            // A sixth power of a sine makes spikes that come faster as time grows. It ranges from
            // 0.42 to 1.0.
            var catches = 0.42f + 0.58f * MathF.Pow(MathF.Sin(MathF.Tau * (11f + time * 6f) * time), 6f);
            var tensionTone = MathF.Sin(MathF.Tau * (470f + time * 132f) * time) * 0.13f;
            // All of it sits under a half-sine spanning 0.91 s, plus a short noise click at the
            // start.
            return ((random - rumble) * 0.24f + rumble * 0.66f + tensionTone) * catches
                * MathF.Sin(MathF.PI * time / 0.91f) + random * 0.22f * MathF.Exp(-time * 49f);
        });
    }

    public static AudioStreamWav ShutterImpact()
    {
        return Create(0.87f, (time, random) =>
        {
            var stop = MathF.Sin(458.67255f * time) * 0.52f * MathF.Exp(-time * 16f);
            var frame = (MathF.Sin(2079.7344f * time) * 0.28f + MathF.Sin(3436.9023f * time) * 0.21f)
                * MathF.Exp(-time * 12f);
            // From 46 ms, a sixth-power sine gates decaying noise into repeated rebounds.
            var rebound = time > 0.046f
                ? MathF.Exp(-(time - 0.046f) * 16f) * MathF.Pow(MathF.Sin(time * 102f), 6f)
                : 0f;

            return stop + frame + random * (0.44f * MathF.Exp(-time * 51f) + rebound * 0.43f);
        });
    }

    public static AudioStreamWav ShutterStrain()
    {
        return Create(0.93f, (time, random) =>
        {
            // Two downward-gliding tones under a pulsing envelope between 0.52 and 1.0, all inside
            // a half-sine over 0.93 s.
            var rails = MathF.Sin(MathF.Tau * (168f * time - 49f * time * time)) * 0.22f;
            var tooth = MathF.Sin(MathF.Tau * (607f * time - 183f * time * time)
                + 1.2f * MathF.Sin(time * 66f));
            var envelope = 0.52f + 0.48f * MathF.Pow(MathF.Sin(time * 12.7f), 4f);

            return (rails + tooth * 0.15f + random * 0.17f) * envelope * MathF.Sin(MathF.PI * time / 0.93f);
        });
    }

    public static AudioStreamWav ShelterScratch()
    {
        var scrapeNoise = 0f;

        return Create(1.02f, (time, random) =>
        {
            // A fast filter (0.45 per frame) that smooths the noise only slightly. It is also used
            // to jitter the drag tone's phase.
            scrapeNoise += (random - scrapeNoise) * 0.45f;
            var gesture = MathF.Sin(time / 1.02f * MathF.PI);
            var stroke = MathF.Sin(time * 12.3f);
            // A half-sine over the whole sound times a squared sine, so a stroke peaks about every
            // 0.255 s (π/12.3).
            var envelope = gesture * MathF.Pow(stroke, 2f);
            var drag = MathF.Sin(MathF.Tau * (520f * time + 175f * time * time) + scrapeNoise * 2f) * 0.12f;
            return (drag + scrapeNoise * 0.42f) * envelope;
        });
    }

    public static AudioStreamWav WraithSurfaceScratch(bool warning)
    {
        var contactNoise = 0f;
        var dustNoise = 0f;

        // warning picks length, decay rates, ward delay and noise seed together. A warning scratch
        // lasts 0.88 s; otherwise it lasts 0.27 s.
        return Create(warning ? 0.88f : 0.27f, (time, noise) =>
        {
            contactNoise += (noise - contactNoise) * 0.43f;
            dustNoise += (noise - dustNoise) * 0.09f;
            // The difference of a fast and a slow filter keeps a mid band of the noise.
            var contact = (contactNoise - dustNoise) * MathF.Exp(-time * (warning ? 7.6f : 18f));
            // The ward tone starts 0.13 s in (warning) or 0.025 s in. It ramps in over 1/70 s and
            // glides downward.
            var wardSinceMark = time - (warning ? 0.13f : 0.025f);
            var ward = wardSinceMark <= 0f ? 0f
                : MathF.Sin(MathF.Tau * (730f * wardSinceMark - 185f * wardSinceMark * wardSinceMark)
                    + dustNoise * 3.1f) * MathF.Min(1f, wardSinceMark * 70f)
                    * MathF.Exp(-wardSinceMark * (warning ? 5.4f : 15f));
            // A ninth power of an absolute sine leaves narrow grains about every 72 ms.
            var grainEnvelope = MathF.Pow(MathF.Abs(MathF.Sin(time * 43.7f)), 9f);
            var contour = dustNoise * 0.31f * MathF.Exp(-time * 4.5f) * grainEnvelope;

            // The overall ramp reaches full level after about 4.9 ms (1/205 s).
            return MathF.Min(1f, time * 205f) * (contact * 0.48f + ward * 0.13f + contour);
        }, randomSeed: warning ? 185624204u : 1287541170u);
    }

    public static AudioStreamWav MournerTell(int variation)
    {
        var fabric = 0f;

        return Create(2.65f, (time, random) =>
        {
            fabric += (random - fabric) * 0.27f;
            // Each variation step raises the pitch 3.7 Hz and shifts the seed by 127. Variation 2
            // gives 84.4 Hz and a seed 254 higher.
            var baseFrequency = 77f + variation * 3.7f;
            var delayedCloth = DelayedClothPhase(time);
            var tell = MathF.Sin(MathF.Tau * baseFrequency * time + delayedCloth) * 0.2f
                + MathF.Sin(MathF.Tau * baseFrequency * 2.014f * time + delayedCloth * 2f) * 0.13f
                + MathF.Sin(MathF.Tau * baseFrequency * 3.96f * time + delayedCloth * 3f) * 0.033f;
            // The clamp holds at 1 after 2.42 s, so gesture drops to about zero for the last 0.23
            // s. Both terms are scaled by it.
            var gesture = MathF.Sin(MathF.PI * Math.Clamp(time / 2.42f, 0f, 1f));
            // A sixth-power sine makes weight-shift bursts whose rate grows with variation.
            var weightShift = MathF.Pow(MathF.Sin(time * (8.6f + variation * 0.6f) + 0.8f), 6f);

            return (tell * gesture * gesture) + fabric * 0.31f * weightShift * gesture;
        }, randomSeed: (uint)(259083786 + variation * 127));
    }

    public static AudioStreamWav DawnClock()
    {
        return Create(2.85f, (time, noise) =>
        {
            // Age restarts at 0.78 s, so a second tick and chime repeat the first envelope.
            var tickAge = time < 0.78f ? time : time - 0.78f;
            var tick = MathF.Exp(-tickAge * 47f) * noise * 0.26f;
            var resonator = MathF.Sin(603.1858f * tickAge) * 0.41f + MathF.Sin(1080.7079f * tickAge) * 0.16f
                + MathF.Sin(1740.4424f * tickAge) * 0.15f;
            // The attack is about 2.9 ms (1/350 s), then decay at rate 3.15.
            var chimeEnvelope = MathF.Min(1f, tickAge * 350f) * MathF.Exp(-tickAge * 3.15f);
            // Fades over the last 0.5 s; at time 2.6 s it is 0.5.
            var fade = MathF.Min(1f, (2.85f - time) * 2f);

            return (tick + resonator * chimeEnvelope) * fade;
        });
    }

    public static AudioStreamWav FalseBell()
    {
        return Create(2.4f, (time, random) =>
        {
            // Attack of about 1.1 ms (1/930 s) to avoid a hard step at the start.
            var attack = Math.Clamp(time * 930f, 0f, 1f);
            var partial1 = MathF.Sin(2538.407f * time) * 0.24f * MathF.Exp(-time * 1.5f);
            var partial2 = MathF.Sin(3826.46f * time) * 0.17f * MathF.Exp(-time * 2.1f);
            // A slow sine adds a slight vibrato to the highest partial.
            var partial3 = MathF.Sin(6078.982f * time + MathF.Sin(time * 21f) * 0.22f) * 0.14f * MathF.Exp(-time * 4.1f);
            var striker = random * 0.2f * MathF.Exp(-time * 96f);
            return attack * (partial1 + partial2 + partial3 + striker);
        });
    }

    public static AudioStreamWav EscapeSealCrack()
    {
        return Create(0.92f, (time, random) =>
        {
            // Reaches full level in about 1.15 ms, then three layers decay at separate rates.
            var attack = Math.Clamp(time * 870f, 0f, 1f);
            var strike = random * 0.41f * MathF.Exp(-time * 17f);
            var body = MathF.Sin(747.6991f * time) * 0.34f * MathF.Exp(-time * 6.2f);
            var bright = MathF.Sin(1991.7698f * time) * 0.15f * MathF.Exp(-time * 11f);
            return attack * (strike + body + bright);
        });
    }

    public static AudioStreamWav EscapeExitBell()
    {
        return Create(3.05f, (time, random) =>
        {
            var first = ExitChime(time, 254f, random);
            // The second chime starts 0.42 s later at 82% level. ExitChime returns 0 while its
            // time is negative.
            var second = ExitChime(time - 0.42f, 337f, random) * 0.82f;
            return first + second;
        });
    }

    public static AudioStreamWav FailingFixture()
    {
        return Create(0.86f, (time, random) =>
        {
            // Phase of a tone that glides down from 100 Hz. The second and third partials reuse
            // this phase doubled and tripled.
            var fundamental = MathF.Tau * (100f * time - 37f * time * time);
            var body = MathF.Sin(fundamental) * 0.31f + MathF.Sin(fundamental * 2f) * 0.12f
                + MathF.Sin(fundamental * 3f) * 0.048f;
            var intermittence = 0.55f + 0.45f * MathF.Pow(MathF.Sin(31f * time + 13f * time * time), 2f);
            // Ramps in over 1/16 s. The clamp term starts falling at about 0.643 s and reaches
            // zero at 0.71 s.
            var envelope = MathF.Min(1f, time * 16f) * Math.Clamp((0.71f - time) * 15f, 0f, 1f);
            // A noise burst starts at 0.715 s, just after the hum has gone silent.
            var failure = time >= 0.715f ? random * 0.27f * MathF.Exp(-(time - 0.715f) * 86f) : 0f;

            return (body * intermittence + random * 0.055f) * envelope + failure;
        });
    }

    public static AudioStreamWav BulbArc()
    {
        return Create(0.26f, (time, random) =>
        {
            var instability = MathF.Sin(MathF.Tau * 100f * time + MathF.Sin(time * 761f));
            // A decaying envelope chopped by a fourth-power sine into short flickers.
            var envelope = MathF.Exp(-time * 19f) * MathF.Pow(MathF.Sin(time * 145f), 4f);
            return (random * 0.34f + instability * 0.23f) * envelope;
        });
    }

    public static AudioStreamWav FuseWarningBuzz()
    {
        var vibrationNoise = 0f;

        // Loops: Create sets forward loop mode over all frames.
        return Create(1.0f, (time, random) =>
        {
            vibrationNoise += (random - vibrationNoise) * 0.31f;
            var instability = MathF.Sin(MathF.Tau * 100f * time) * 0.2f
                + MathF.Sin(MathF.Tau * 200f * time + 0.28f) * 0.25f
                + MathF.Sin(MathF.Tau * 350f * time + 0.51f) * 0.065f;
            // The squared sine peaks 8 times per second, so the gain swings between 0.48 and 1.0
            // eight times across the 1 s loop.
            var flicker = 0.48f + 0.52f * MathF.Pow(MathF.Sin(MathF.Tau * 4f * time), 2f);
            return instability * flicker + vibrationNoise * 0.16f * flicker;
        }, loop: true);
    }

    public static AudioStreamWav FuseRelayTrip()
    {
        return Create(0.53f, (time, random) =>
        {
            var trip = (random * 0.62f + MathF.Sin(3631.6812f * time) * 0.21f)
                * MathF.Exp(-time * 33f);
            var body = MathF.Sin(829.3805f * time) * MathF.Exp(-time * 13f) * 0.22f;
            return trip + body;
        });
    }

    public static AudioStreamWav Breath()
    {
        return Create(4.2f, (time, random) =>
        {
            // A squared sine gives a single rise and fall across the 4.2 s.
            var swell = MathF.Pow(MathF.Sin(MathF.PI * time / 4.2f), 2f);
            var airflow = random * 0.09f + MathF.Sin(420.97342f * time + MathF.Sin(time * 9f)) * 0.035f;
            return airflow * swell;
        });
    }

    public static AudioStreamWav SpectatorBreath()
    {
        var air = 0f;
        var rasp = 0f;

        return Create(1.05f, (time, random) =>
        {
            // A slow and a fast filter; rasp minus air is the brighter band.
            air += (random - air) * 0.085f;
            rasp += (random - rasp) * 0.37f;
            var swell = MathF.Pow(MathF.Sin(MathF.PI * time / 1.05f), 2.4f);
            // Gain stays between 0.92 and 1.0, with the slow filter jittering its phase.
            var continuing = 0.96f + 0.04f * MathF.Sin(time * 173f + air * 2.5f);
            return (air * 0.68f + (rasp - air) * 0.34f) * swell * continuing;
        });
    }

    public static AudioStreamWav AmbientDrone()
    {
        return Create(8f, (time, random) =>
        {
            // The cycle is about 20.3 s (2π/0.31), longer than the 8 s loop.
            var drift = 0.5f + 0.5f * MathF.Sin(time * 0.31f);
            var tonePrimary = MathF.Sin(257.6106f * time) * 0.16f;
            var toneSecondary = MathF.Sin(335.52213f * time) * 0.11f;
            var unease = MathF.Sin(496.37164f * time + MathF.Sin(time * 0.7f)) * 0.035f;
            var bed = random * 0.018f;
            return ((tonePrimary + toneSecondary + unease) * (0.55f + drift * 0.45f) + bed) * 0.42f;
        }, loop: true);
    }

    public static AudioStreamWav Heartbeat()
    {
        // The noise argument is ignored, so the heartbeat is pure tone.
        return Create(1.22f, (time, _) =>
        {
            // Two Gaussian pulses, at 0.09 s and at 0.31 s at 72% level.
            var firstBeat = Pulse(time, 0.09f, 0.060f, 48f);
            var secondBeat = Pulse(time, 0.31f, 0.075f, 42f) * 0.72f;
            return (firstBeat + secondBeat) * 0.82f;
        }, loop: true);
    }

    public static AudioStreamWav Creak()
    {
        return Create(1.45f, (time, random) =>
        {
            var envelope = MathF.Exp(-time * 2.25f);
            // A tone gliding downward with a strong phase wobble from a 38 rad/s sine.
            var groan = MathF.Sin(MathF.Tau * (510f - time * 255f) * time + MathF.Sin(time * 38f) * 3f);
            var breathiness = random * 0.09f;
            return (groan * 0.18f + breathiness) * envelope;
        });
    }

    public static AudioStreamWav FootstepFallback()
    {
        return Create(0.34f, (time, random) =>
        {
            var envelope = MathF.Exp(-time * 24f);
            var thud = MathF.Sin(527.7876f * time) * 0.38f
                + MathF.Sin(917.3451f * time) * 0.08f
                + random * 0.24f;

            return thud * envelope;
        });
    }

    public static AudioStreamWav Thunder()
    {
        return Create(3.1f, (time, random) =>
        {
            // Attack over 1/16 s, multiplied with a slow decay at rate 1.15.
            var attack = Math.Clamp(time * 16f, 0f, 1f);
            var decay = MathF.Exp(-time * 1.15f);
            var low = MathF.Sin(232.47786f * time) * 0.32f + MathF.Sin(326.72565f * time) * 0.2f;
            var crack = random * 0.38f;

            return (low + crack) * attack * decay * 0.82f;
        });
    }

    public static AudioStreamWav WraithLanding()
    {
        var body = 0f;

        return Create(0.48f, (time, noise) =>
        {
            // The low-pass filter gives grit a dull body.
            body += (noise - body) * 0.16f;
            var envelope = MathF.Min(time * 180f, 1f);
            // Two Gaussian pulses: ribs at 23 ms and boots at 87 ms.
            var ribs = Pulse(time, 0.023f, 0.040f, 49f) * 0.57f;
            var boots = Pulse(time, 0.087f, 0.027f, 83f) * 0.21f;
            var grit = body * MathF.Exp(-time * 10f) * 0.33f;
            return envelope * (ribs + boots + grit);
        });
    }

    internal static AudioStreamWav JumpscareSting(
        HunterArchetype archetype = HunterArchetype.Caretaker,
        float impactTime = 0.169f,
        ScareMotion motion = ScareMotion.Approach,
        float side = 0f)
    {
        // Each archetype sets the weight, body pitch, breath level and grit. Any value not listed
        // uses the default row.
        var (weight, bodyHz, breath, grit) = archetype switch
        {
            HunterArchetype.Caretaker => (0.45f, 49f, 0.76f, 0.3f),
            HunterArchetype.Wraith => (0.42f, 57f, 0.89f, 0.48f),
            HunterArchetype.Poltergeist => (0.46f, 67f, 0.53f, 0.54f),
            HunterArchetype.PorcelainDoll => (0.4f, 91f, 0.38f, 0.72f),
            HunterArchetype.Mourner => (0.47f, 44f, 0.97f, 0.27f),
            _ => (0.44f, 57f, 0.7f, 0.42f)
        };
        // The sound runs 0.74 s past the impact; with the default impact that is 0.909 s.
        var duration = impactTime + 0.74f;
        var chest = 0f;
        var texture = 0f;
        var mono = Create(duration, (time, random) =>
        {
            // A very slow and a faster filter. surface keeps the band between them.
            chest += (random - chest) * 0.024f;
            texture += (random - texture) * 0.18f;
            var surface = texture - chest;
            var age = time - impactTime;
            // Before impact the sting is a half-sine inhale across impactTime. Snap keeps it
            // quieter (0.12 against 0.46).
            if (age < 0f)
            {
                var inhale = MathF.Sin(MathF.PI * time / impactTime);
                return (chest * breath + surface * grit * 0.21f) * inhale * (motion == ScareMotion.Snap ? 0.12f : 0.46f);
            }
            var attack = MathF.Min(age * 135f, 1f);
            // A body tone gliding down from bodyHz, decaying at rate 23.
            var mass = MathF.Sin(MathF.Tau * age * (bodyHz - 14f * age)) * MathF.Exp(-age * 23f) * weight;
            // Mourner's source pulse decays at rate 5.3, slower than the 7.7 used for the rest.
            var sourcePulse = (chest * breath + surface * grit * 0.43f)
                * MathF.Exp(-age * (archetype == HunterArchetype.Mourner ? 5.3f : 7.7f));
            var transientGrit = surface * grit * MathF.Exp(-age * 38f);
            // Any other motion, Approach included, adds nothing here.
            var motionWeight = motion switch
            {
                ScareMotion.SideLunge => Pulse(age, 0.061f, 0.027f, bodyHz * 0.78f) * 0.14f,
                ScareMotion.CeilingDrop => Pulse(age, 0.092f, 0.051f, 37f) * 0.23f,
                ScareMotion.FloorRush => surface * MathF.Exp(-age * 10f) * 0.23f,
                _ => 0f
            };
            // Fades out over the last 91 ms (1/11 s).
            var fade = Math.Clamp((duration - time) * 11f, 0f, 1f);
            return (mass + sourcePulse + transientGrit + motionWeight) * attack * fade;
        });
        // With side zero the mono stream is returned unchanged.
        if (side == 0f)
            return mono;

        // The mono bytes are reread and expanded into a buffer twice as large, one 16-bit sample
        // per channel.
        var source = mono.Data!;
        var stereo = new byte[source.Length * 2];
        const int bytesPerFrame = 2;
        // Each step reads one mono frame (2 bytes) and writes one stereo frame (4 bytes) at twice
        // the offset.
        for (var index = 0; index < source.Length; index += bytesPerFrame)
        {
            // Byte offset back to seconds: index 44100 is 1 s.
            var time = index / (float)(SampleRate * bytesPerFrame);
            // Panning starts at side * 0.42 and shrinks to side * 0.08 once time passes impactTime
            // + 0.09.
            var angle = side * (0.08f + 0.34f * (1f - Math.Clamp(time / (impactTime + 0.09f), 0f, 1f)));
            var sample = BinaryPrimitives.ReadInt16LittleEndian(source.AsSpan(index, 2));
            // A positive angle lowers the first channel and a negative angle the second. With side
            // 1 at time 0, the first channel gets 0.58 of the sample and the second gets all of
            // it.
            BinaryPrimitives.WriteInt16LittleEndian(stereo.AsSpan(index * 2, 2),
                (short)(sample * (1f - MathF.Max(0f, angle))));
            BinaryPrimitives.WriteInt16LittleEndian(stereo.AsSpan(index * 2 + 2, 2),
                (short)(sample * (1f + MathF.Min(0f, angle))));
        }
        // The same stream object is changed in place. The loop end counts frames, so it stays at
        // the mono frame count.
        mono.Stereo = true;
        mono.Data = stereo;
        mono.LoopEnd = source.Length / bytesPerFrame;
        return mono;
    }

    /// <summary>
    /// Sine of frequency at absolute time under a Gaussian envelope centered on center. At time =
    /// center ± width the envelope is about 0.37.
    /// </summary>
    private static float Pulse(float time, float center, float width, float frequency)
    {
        var envelope = MathF.Exp(-((time - center) * (time - center)) / (width * width));
        return MathF.Sin(MathF.Tau * frequency * time) * envelope;
    }

    private static AudioStreamWav Create(
        float duration,
        Func<float, float, float> generator,
        bool loop = false,
        uint randomSeed = 2709298749u)
    {
        // Truncates: 1.4 s gives 30870 frames and 61740 bytes. Times passed to the generator stay
        // below duration.
        var frames = (int)(duration * SampleRate);
        var bytes = new byte[frames * 2];
        // Xorshift keeps a zero state at zero forever, so seed zero is replaced by the default.
        var state = randomSeed == 0 ? 2709298749u : randomSeed;

        for (var frame = 0; frame < frames; frame++)
        {
            // Xorshift32 with shifts 13, 17 and 5, wrapping within uint.
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;

            // The low 16 bits map linearly to [-1, 1]: 0 gives -1 and 65535 gives 1.
            var noise = (state & 0xffff) / 32767.5f - 1f;
            var time = frame / (float)SampleRate;
            // Clamps before scaling, so output spans -32767 to 32767.
            var sample = (short)(Math.Clamp(generator(time, noise), -1f, 1f) * short.MaxValue);
            // Low byte first, as little-endian 16-bit PCM.
            bytes[frame * 2] = (byte)(sample & 0xff);
            bytes[frame * 2 + 1] = (byte)((sample >> 8) & 0xff);
        }

        // Mono 16-bit stream. Looping streams repeat from frame 0 to the last frame.
        return new AudioStreamWav
        {
            Format = AudioStreamWav.FormatEnum.Format16Bits,
            MixRate = SampleRate,
            Stereo = false,
            Data = bytes,
            LoopMode = loop ? AudioStreamWav.LoopModeEnum.Forward : AudioStreamWav.LoopModeEnum.Disabled,
            LoopBegin = 0,
            LoopEnd = frames
        };
    }

    /// <summary>
    /// Phase offset for MournerTell's partials: a small wobble plus a quadratic drift, about 1.08
    /// rad from the drift alone at 2 s.
    /// </summary>
    internal static float DelayedClothPhase(float time)
    {
        return MathF.Sin(time * 11f) * 0.32f + time * time * 0.27f;
    }

    /// <summary>
    /// One chime: returns 0 before its start, otherwise a fundamental and a near-octave partial
    /// with about 1.2 ms attack and a brief noise strike.
    /// </summary>
    internal static float ExitChime(float time, float frequency, float random)
    {
        if (time < 0f)
            return 0f;

        var attack = Math.Clamp(time * 840f, 0f, 1f);
        var fundamental = MathF.Sin(MathF.Tau * frequency * time) * 0.27f * MathF.Exp(-time * 2.05f);
        var partial = MathF.Sin(MathF.Tau * (frequency * 2.01f) * time) * 0.19f * MathF.Exp(-time * 2.9f);
        var striker = random * 0.12f * MathF.Exp(-time * 125f);

        return attack * (fundamental + partial + striker);
    }
}
