// Stand-in for the game: the round's explosion prefab (StartOfRound.explosionPrefab), an inactive template whose
// LingeringFire child carries the burning ground's particles (burst-authored) and light.
using UnityEngine;

internal static class ExplosionPrefab
{
    internal static GameObject Build()
    {
        GameObject root = new GameObject("explosionPrefab");
        root.SetActive(false);
        GameObject lingering = new GameObject("LingeringFire");
        lingering.transform.SetParent(root.transform, false);
        ParticleSystem flames = lingering.AddComponent<ParticleSystem>();
        ParticleSystem.EmissionModule emission = flames.emission;
        emission.SetBursts(new[] { new ParticleSystem.Burst { count = new ParticleSystem.MinMaxCurve(20f) } });
        GameObject glow = new GameObject("FireLight");
        glow.transform.SetParent(lingering.transform, false);
        Light light = glow.AddComponent<Light>();
        light.type = LightType.Point;
        light.range = 6f;
        light.intensity = 5f;
        return root;
    }
}
