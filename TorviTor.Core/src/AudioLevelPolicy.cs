/*
 * Normalizes PCM sample buffers and computes their playback volume: Prepare boosts a buffer in
 * place and returns the gain, which SourceVolume divides back out of the user setting so the boost
 * never raises loudness beyond that setting.
 */
namespace TorviTor.Core;

public static class AudioLevelPolicy
{
    public const float MaximumSetting = 2.0f;

    /// <summary>Boosts quiet samples up to the maximum setting without clipping, returning the applied gain.</summary>
    public static float Prepare(float[] samples)
    {
        if (samples is null) throw new ArgumentNullException(nameof(samples));
        float peak = 0;
        foreach (float sample in samples)
        {
            if (float.IsNaN(sample) || float.IsInfinity(sample) || Math.Abs(sample) > 1f)
                throw new ArgumentException("PCM samples must be finite and within -1..1.", nameof(samples));
            peak = Math.Max(peak, Math.Abs(sample));
        }

        // Gain stays between 1 and 2 and keeps the peak just under 1; e.g. peak 0.25 gives min(2,
        // 3.996) = 2, peak 0.8 gives 1.249, and silence gets 2.
        float gain = peak > 0 ? Math.Max(1f, Math.Min(MaximumSetting, 0.999f / peak)) : MaximumSetting;
        for (int index = 0; index < samples.Length; index++) samples[index] *= gain;
        return gain;
    }

    public static float SourceVolume(float setting, float preparedGain, float sfxVolume)
    {
        if (float.IsNaN(setting) || float.IsInfinity(setting)) setting = 1;
        if (float.IsNaN(preparedGain) || float.IsInfinity(preparedGain) || preparedGain < 1) preparedGain = 1;
        if (float.IsNaN(sfxVolume) || float.IsInfinity(sfxVolume)) sfxVolume = 1;
        float attenuation = Math.Max(0f, Math.Min(1f, setting / preparedGain));
        return attenuation * Math.Max(0f, Math.Min(1f, sfxVolume));
    }
}
