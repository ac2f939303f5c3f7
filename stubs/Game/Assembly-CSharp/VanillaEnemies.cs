// Stand-in for the game: the game's own enemy prefabs that the plug-in looks up in a level's spawn lists (the RadMech,
// whose blast mark it borrows for scorch marks), built once as plain prefab assets, as the game's data holds them.
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

public static class VanillaEnemies
{
    private static EnemyType s_radMech;

    public static void AddTo(SelectableLevel level)
    {
        Load();
        level.OutsideEnemies.Add(new SpawnableEnemyWithRarity { enemyType = s_radMech, rarity = 10 });
    }

    public static void Load()
    {
        if (s_radMech != null)
        {
            return;
        }
        GameObject blastMark = GameData.CreatePrefabAsset("BlastMark");
        blastMark.AddComponent<DecalProjector>();

        GameObject prefab = GameData.CreatePrefabAsset("RadMech");
        prefab.AddComponent<NetworkObject>();
        RadMechAI radMech = prefab.AddComponent<RadMechAI>();
        radMech.blastMarkPrefab = blastMark;
        s_radMech = ScriptableObject.CreateInstance<EnemyType>();
        s_radMech.name = "RadMech";
        s_radMech.enemyName = "RadMech";
        s_radMech.enemyPrefab = prefab;
        radMech.enemyType = s_radMech;
    }
}
