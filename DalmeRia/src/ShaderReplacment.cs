/*
 * Swaps placeholder shaders on mod prefabs for game shaders. Replace is called for each loaded
 * prefab and records the shared materials of its renderers in static lists. Later, runMaterialFix
 * collects every shader from all loaded asset bundles into a search pool. It then finds each
 * recorded material whose shader name contains "Brivovel", rewrites that name into the game shader
 * name and assigns the matching shader. All state is static and accumulates across calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DalmeRia;

/// <summary>
/// Collects materials from loaded prefabs and, once the game's shaders are available, swaps
/// placeholder "Brivovel" shaders for the game shaders with matching names.
/// </summary>
public class ShaderReplacment
{
    /// <summary>
    /// Every prefab passed to Replace, in call order.
    /// </summary>
    public static List<GameObject> prefabsToReplaceShader = new();

    /// <summary>
    /// Not deduplicated: a material used by several renderers or prefabs appears once per use.
    /// </summary>
    public static List<Material> materialsInPrefabs = new();

    /// <summary>
    /// Search pool for GetShaderByName. It stays empty until runMaterialFix copies the cached
    /// shaders into it.
    /// </summary>
    public static List<Shader> shaders = new();
    /// <summary>
    /// Being a set, it keeps each shader once even if it is found in several bundles or on repeated
    /// scans.
    /// </summary>
    private static readonly HashSet<Shader> CachedShaders = new();
    public static bool debug = true;

    /// <summary>
    /// Game shader names. Entries such as "Particles/Standard Surface2" and "Lux Lit Particles/
    /// Bumped" are among the forms that checkNaming produces.
    /// </summary>
    public string[] shaderlist =
    [
        "Custom/AlphaParticle",
        "Custom/Blob",
        "Custom/Bonemass",
        "Custom/Clouds",
        "Custom/Creature",
        "Custom/Decal",
        "Custom/Distortion",
        "Custom/Flow",
        "Custom/FlowOpaque",
        "Custom/Grass",
        "Custom/GuiScroll",
        "Custom/Heightmap",
        "Custom/icon",
        "Custom/InteriorSide",
        "Custom/LitGui",
        "Custom/LitParticles",
        "Custom/mapshader",
        "Custom/ParticleDecal",
        "Custom/Piece",
        "Custom/Player",
        "Custom/Rug",
        "Custom/ShadowBlob",
        "Custom/SkyboxProcedural",
        "Custom/SkyObject",
        "Custom/StaticRock",
        "Custom/Tar",
        "Custom/Trilinearmap",
        "Custom/UI/BGBlur",
        "Custom/Vegetation",
        "Custom/Water",
        "Custom/WaterBottom",
        "Custom/WaterMask",
        "Custom/Yggdrasil",
        "Custom/Yggdrasil/root",
        "Hidden/BlitCopyHDRTonemap",
        "Hidden/Dof/DepthOfFieldHdr",
        "Hidden/Dof/DX11Dof",
        "Hidden/Internal-Loading",
        "Hidden/Internal-UIRDefaultWorld",
        "Hidden/SimpleClear",
        "Hidden/SunShaftsComposite",
        "Lux Lit Particles/ Bumped",
        "Lux Lit Particles/ Tess Bumped",
        "Particles/Standard Surface2",
        "Particles/Standard Unlit2",
        "Standard TwoSided",
        "ToonDeferredShading2017",
        "Unlit/DepthWrite",
        "Unlit/Lighting",
    ];

    /// <summary>
    /// Returns null with a warning when the engine reports no loaded shaders at all. Otherwise it
    /// searches the shaders pool by exact name, not the engine array it just fetched.
    /// </summary>
    public static Shader findShader(string name)
    {
        var allShaders = Resources.FindObjectsOfTypeAll<Shader>();
        if (allShaders.Length == 0)
        {
            Debug.LogWarning("SHADER LIST IS EMPTY!");
            return null;
        }

        return shaders.Find(x => x.name == name);
    }

    /// <summary>
    /// Trims the name, then returns the first pool entry with an exactly matching, case-sensitive
    /// name. It returns null before runMaterialFix has filled the pool.
    /// </summary>
    public static Shader GetShaderByName(string name)
    {
        return shaders.Find(x => x.name == name.Trim());
    }

    public static void debugShaderList(List<Shader> shadersRes)
    {
        foreach (Shader shader in shadersRes)
        {
            Debug.LogWarning("SHADER NAME IS: " + shader.name);
        }

        debug = false;
    }


    /// <summary>
    /// Only records. No shader is changed until runMaterialFix runs.
    /// </summary>
    public static void Replace(GameObject gameObject)
    {
        prefabsToReplaceShader.Add(gameObject);
        GetMaterialsInPrefab(gameObject);
    }


    public static void GetMaterialsInPrefab(GameObject gameObject)
    {
        // Passing true includes renderers on inactive children, so disabled parts of a prefab are
        // fixed too.
        Renderer[] renderers = gameObject.GetComponentsInChildren<Renderer>(true);
        foreach (Renderer renderer in renderers)
        {
            // These are the asset materials themselves, so assigning a new shader later affects
            // the prefab and every instance spawned from it.
            Material[] materials = renderer.sharedMaterials;
            if (materials == null || materials.Length == 0)
                continue;

            foreach (Material mat in materials)
            {
                if (mat != null)
                {
                    materialsInPrefabs.Add(mat);
                }
            }
        }
    }


    /// <summary>
    /// Scans every loaded AssetBundle, including the game's own and this mod's. Ordinary bundles
    /// load all their shaders at once. Streamed scene bundles load each asset name individually and
    /// drop the nulls.
    /// </summary>
    public static void getMeShaders()
    {
        var allShaderBundles = Resources.FindObjectsOfTypeAll<AssetBundle>();
        foreach (AssetBundle bundle in allShaderBundles)
        {
            IEnumerable<Shader> assets;
            try
            {
                // The Select is deferred, so for scene bundles the per-name loads run while the
                // results are iterated below.
                assets = !bundle.isStreamedSceneAssetBundle || !bundle
                    ? bundle.LoadAllAssets<Shader>()
                    : bundle.GetAllAssetNames()
                        .Select(bundle.LoadAsset<Shader>)
                        .Where(shader => shader != null);
            }
            catch (Exception)
            {
                continue;
            }

            if (assets == null)
                continue;

            foreach (Shader shader in assets)
            {
                CachedShaders.Add(shader);
            }
        }
    }


    /// <summary>
    /// Must run after loadAssets has queued the prefabs and after the game's bundles are loaded,
    /// otherwise the pool lacks the target shaders and every lookup logs "Shader not found".
    /// </summary>
    public static void runMaterialFix()
    {
        getMeShaders();
        shaders.AddRange(CachedShaders);
        foreach (Material material in materialsInPrefabs)
        {
            Shader shader = material.shader;
            if (shader == null)
                continue;

            string name = shader.name;
            // Unity's Standard shader is left as is.
            if (name == "Standard")
            {
                continue;
            }

            // The match is case-sensitive and checks for the substring anywhere in the name.
            if (name.Contains("Brivovel"))
            {
                setProperValue(material, name);
            }
        }
    }

    /// <summary>
    /// Maps "Brivovel/X" to "Custom/X", then applies renames; e.g. "Brivovel/Piece" becomes
    /// "Custom/Piece". If no match is found the material keeps its placeholder shader.
    /// </summary>
    private static void setProperValue(Material material, string shaderName)
    {
        string name = shaderName.Replace("Brivovel", "Custom");
        name = checkNaming(name);
        Shader shader = GetShaderByName(name);

        if (shader == null)
        {
            Debug.LogWarning("Shader not found " + name);
            return;
        }
        material.shader = shader;
    }

    /// <summary>
    /// The branches test the original name, so when several match, the last matching branch decides
    /// the result. Worked examples: "Custom/ Bumped" becomes "Lux Lit Particles/ Bumped", and
    /// "Custom/Standard Surface" becomes "Particles/Standard Surface2".
    /// </summary>
    private static string checkNaming(string name)
    {
        string newName = name;
        if (name.Contains("Bumped"))
        {
            newName = name.Replace("Custom", "Lux Lit Particles");
        }
        if (name.Contains("Tess Bumped"))
        {
            newName = name.Replace("Custom", "Lux Lit Particles");
        }
        if (name.Contains("Standard Surface"))
        {
            newName = name.Replace("Custom", "Particles");
            newName = newName.Replace("Standard Surface", "Standard Surface2");
            // Handles input that already ended in "Surface2". "Particles/Standard Surface2" first
            // turns into "Standard Surface22", and this line folds it back to "Standard Surface2".
            newName = newName.Replace("Standard Surface22", "Standard Surface2");
        }
        if (name.Contains("Standard Unlit"))
        {
            newName = name.Replace("Custom", "Particles");       
            newName = newName.Replace("Standard Unlit", "Standard Unlit2");
            // Same double-suffix correction for "Standard Unlit2".
            newName = newName.Replace("Standard Unlit22", "Standard Unlit2");
        }
        return newName;
    }

}
