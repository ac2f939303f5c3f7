/*
 * Classifies a hit target as an ImpactMaterial and supplies the blood tint for it.
 * ResolveFromCollider walks up from a collider to an EnemyAICollisionDetect and its main script.
 * That enemy is looked up in one ordinal table, first by enemyType.enemyName and then by runtime
 * class name, and is Neutral if neither matches. A collider with no enemy but a Turret or Landmine
 * above it is Metal. Bleeds and BloodTint turn a material into whether blood is drawn and in what
 * colour, and FromWire decodes a material byte. The tint fields are public mutable statics, so
 * assigning them changes the tints every caller gets.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MelvoDex.Weapons
{
    /// <summary>
    /// Maps enemies and hazards to the material their hits react with. Enemies are looked up by
    /// their enemy type name first and by their class name second; anything unknown is neutral.
    /// </summary>
    internal static class ImpactMaterialCatalog
    {
        /// <summary>
        /// Keys mix enemy names and class names because Resolve tries both against this table;
        /// ordinal matching is case-sensitive, so "crawlerai" misses "CrawlerAI" and resolves
        /// Neutral.
        /// </summary>
        private static readonly Dictionary<string, ImpactMaterial> Table =
            new Dictionary<string, ImpactMaterial>(StringComparer.Ordinal)
            {
                { "BundyAIChainsaw", ImpactMaterial.Flesh },
                { "BundyAIBase", ImpactMaterial.Flesh },
                { "BlacksiteSoldierAI", ImpactMaterial.Flesh },
                { "CongregantAI", ImpactMaterial.Flesh },
                { "WhistleblowerEnemyAI", ImpactMaterial.Flesh },
                { "CookMonsterAI", ImpactMaterial.Flesh },
                { "StriderAI", ImpactMaterial.Flesh },
                { "ShyGuyAI", ImpactMaterial.Flesh },
                { "CrawlerAI", ImpactMaterial.Flesh },
                { "BaboonBirdAI", ImpactMaterial.Flesh },
                { "BushWolfEnemy", ImpactMaterial.Flesh },
                { "CaveDwellerAI", ImpactMaterial.Flesh },
                { "GiantKiwiAI", ImpactMaterial.Flesh },
                { "PumaAI", ImpactMaterial.Flesh },
                { "SpiderMonsterAI", ImpactMaterial.Insect },
                { "Arthrapod", ImpactMaterial.Insect },
                { "SandSpiderAI", ImpactMaterial.Insect },
                { "CentipedeAI", ImpactMaterial.Insect },
                { "HoarderBugAI", ImpactMaterial.Insect },
                { "ButlerBeesEnemyAI", ImpactMaterial.Insect },
                { "RedLocustBees", ImpactMaterial.Insect },
                { "DocileLocustBeesAI", ImpactMaterial.Insect },
                { "FlowerSnakeEnemy", ImpactMaterial.Insect },
                { "ForestGiantAI", ImpactMaterial.Insect },
                { "PufferAI", ImpactMaterial.Insect },
                { "FlowermanAI", ImpactMaterial.Insect },
                { "MouthDogAI", ImpactMaterial.Insect },
                { "MaskedPlayerEnemy", ImpactMaterial.Insect },
                { "EyeMonsterAI", ImpactMaterial.Insect },
                { "HarmonicAI", ImpactMaterial.Insect },
                { "ButlerEnemyAI", ImpactMaterial.Insect },
                { "BlobAI", ImpactMaterial.Insect },
                { "DoublewingAI", ImpactMaterial.Insect },
                { "SandWormAI", ImpactMaterial.Insect },
                { "StingrayAI", ImpactMaterial.Insect },
                { "CadaverBloomAI", ImpactMaterial.Insect },
                { "CadaverGrowthAI", ImpactMaterial.Insect },
                { "CoilCrabAI", ImpactMaterial.Insect },
                { "VerminAI", ImpactMaterial.Insect },
                { "HoneyFeederAI", ImpactMaterial.Insect },
                { "MicBirdAI", ImpactMaterial.Insect },
                { "MurkydereAI", ImpactMaterial.Insect },
                { "OgopogoAI", ImpactMaterial.Insect },
                { "LeafyBoiAI", ImpactMaterial.Insect },
                { "ScissorsCreatureAI", ImpactMaterial.Metal },
                { "Snipjack", ImpactMaterial.Metal },
                { "CreepyDollAI", ImpactMaterial.Metal },
                { "Hushdoll", ImpactMaterial.Metal },
                { "SimonSaysAI", ImpactMaterial.Metal },
                { "FlyingTVAi", ImpactMaterial.Metal },
                { "Warden", ImpactMaterial.Metal },
                { "RadMechAI", ImpactMaterial.Metal },
                { "SpringManAI", ImpactMaterial.Metal },
                { "NutcrackerEnemyAI", ImpactMaterial.Metal },
                { "JesterAI", ImpactMaterial.Metal },
                { "LockerAI", ImpactMaterial.Metal },
                { "PoltergeistAI", ImpactMaterial.Ethereal },
                { "Passenger", ImpactMaterial.Ethereal },
                { "SeraphimEnemyAI", ImpactMaterial.Ethereal },
                { "DressGirlAI", ImpactMaterial.Ethereal },
                { "ClaySurgeonAI", ImpactMaterial.Inert },
                { "DreadweaverAI", ImpactMaterial.Inert },
                { "RockAI", ImpactMaterial.Inert },
                { "FungiAI", ImpactMaterial.Inert }
            };

        /// <summary>
        /// Opaque (alpha 1); InsectTint starts from this value.
        /// </summary>
        internal static readonly Color DefaultInsectTint = new Color(0.32f, 0.44f, 0.06f, 1f);

        /// <summary>
        /// Starts fully transparent, so flesh returns the same clear colour as non-bleeding
        /// materials until this is assigned.
        /// </summary>
        internal static Color FleshTint = Color.clear;

        internal static Color InsectTint = DefaultInsectTint;

        internal static ImpactMaterial Resolve(EnemyAI enemy)
        {
            if (enemy == null)
            {
                return ImpactMaterial.Neutral;
            }

            // A null enemyType leaves the name null and drops straight to the class-name lookup.
            string enemyName = enemy.enemyType != null ? enemy.enemyType.enemyName : null;
            // The empty check also keeps a null key away from TryGetValue, which throws on null.
            if (!string.IsNullOrEmpty(enemyName) && Table.TryGetValue(enemyName, out ImpactMaterial byName))
            {
                return byName;
            }

            // GetType().Name is the runtime class name without namespace, so a subclass of a
            // listed class misses unless its own name is listed.
            return Table.TryGetValue(enemy.GetType().Name, out ImpactMaterial byType)
                ? byType
                : ImpactMaterial.Neutral;
        }

        /// <summary>An enemy's own material, metal for turrets and mines, neutral for anything else.</summary>
        internal static ImpactMaterial ResolveFromCollider(Collider collider)
        {
            // An enemy's material wins even if a turret or mine is also among the collider's
            // ancestors.
            EnemyAI enemy = EnemyFor(collider);
            if (enemy != null)
            {
                return Resolve(enemy);
            }

            return IsMetalHazard(collider) ? ImpactMaterial.Metal : ImpactMaterial.Neutral;
        }

        internal static EnemyAI EnemyFor(Collider collider)
        {
            if (collider == null)
            {
                return null;
            }

            // GetComponentInParent searches the collider's own object and its ancestors, so a hit
            // on a child collider still finds the enemy.
            EnemyAICollisionDetect detect = collider.GetComponentInParent<EnemyAICollisionDetect>();
            return detect != null ? detect.mainScript : null;
        }

        internal static bool IsMetalHazard(Collider collider)
        {
            if (collider == null)
            {
                return false;
            }

            // Either component is enough to make the collider Metal; both are searched up the
            // parent chain.
            return collider.GetComponentInParent<Turret>() != null
                || collider.GetComponentInParent<Landmine>() != null;
        }

        internal static bool Bleeds(ImpactMaterial material)
        {
            // Metal, Ethereal, Inert and Neutral never bleed, so BloodTint's clear default matches
            // them.
            return material == ImpactMaterial.Flesh || material == ImpactMaterial.Insect;
        }

        /// <summary>Out-of-range wire bytes read as neutral.</summary>
        internal static ImpactMaterial FromWire(byte value)
        {
            // Values 0 to 5 are cast straight to the enum, so sender and receiver must share its
            // numbering; 6 through 255 decode as Neutral.
            return value > 5 ? ImpactMaterial.Neutral : (ImpactMaterial)value;
        }

        internal static Color BloodTint(ImpactMaterial material)
        {
            switch (material)
            {
                case ImpactMaterial.Flesh:
                    return FleshTint;

                case ImpactMaterial.Insect:
                    return InsectTint;

                default:
                    return Color.clear;
            }
        }
    }
}
