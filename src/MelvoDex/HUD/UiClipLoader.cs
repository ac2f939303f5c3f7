/*
 * Loads the swap sound from a fixed file in the "UI" folder of the weapon asset directory into a
 * static AudioClip, at most once per session. EnsureSwapClipLoading checks that the file exists
 * and hands the LoadSwapClip coroutine to ArmoryPersistentRunner. That coroutine then fills
 * SwapClip asynchronously. Every failure logs a warning and leaves SwapClip null, so swaps stay
 * silent, and a failed attempt is never retried.
 */
using System;
using System.Collections;
using System.IO;
using BetterArmory;
using UnityEngine;
using UnityEngine.Networking;
using MelvoDex.Weapons;

namespace MelvoDex.HUD;

/// <summary>
/// Loads the throwable swap sound from the UI folder of the weapon asset directory.
/// </summary>
internal static class UiClipLoader
{
    private const string SwapClipFileName = "Minimalist4.mp3";

    internal static AudioClip SwapClip { get; private set; }

    private static bool _swapLoadAttempted;

    internal static void EnsureSwapClipLoading()
    {
        // The flag is set before any work starts. A missing file, a failed start or a load still
        // in flight is therefore never restarted, and SwapClip stays null until the coroutine
        // finishes.
        if (_swapLoadAttempted || SwapClip != null)
        {
            return;
        }

        _swapLoadAttempted = true;

        try
        {
            string assetDir = WeaponAssetLoader.AssetDirectory();
            string fsPath = string.IsNullOrWhiteSpace(assetDir)
                ? null
                : Path.Combine(assetDir, "UI", SwapClipFileName);

            if (string.IsNullOrWhiteSpace(fsPath) || !File.Exists(fsPath))
            {
                Plugin.Log?.LogWarning(
                    $"[AmmoCounterHud] UI/{SwapClipFileName} is missing; throwable swaps are silent.");
                return;
            }

            // Returning does not mean the clip is ready, because SwapClip is only assigned later,
            // inside the coroutine. A null result from Run is treated as the coroutine never
            // starting.
            if (ArmoryPersistentRunner.Run(LoadSwapClip(fsPath)) == null)
            {
                Plugin.Log?.LogWarning(
                    "[AmmoCounterHud] Could not start the swap sound load; throwable swaps are silent.");
            }
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning(
                $"[AmmoCounterHud] Swap sound load could not start; throwable swaps are silent: {ex.Message}");
        }
    }

    private static IEnumerator LoadSwapClip(string path)
    {
        UnityWebRequest request = null;
        UnityWebRequestAsyncOperation operation;
        try
        {
            request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.MPEG);
            operation = request.SendWebRequest();
        }
        catch (Exception ex)
        {
            request?.Dispose();
            Plugin.Log?.LogWarning(
                $"[AmmoCounterHud] Swap sound request failed to start; throwable swaps are silent: {ex.Message}");
            yield break;
        }

        // Request setup has its own try block because C# forbids yield return inside a try that
        // has a catch clause.
        yield return operation;

        try
        {
            if (request.result != UnityWebRequest.Result.Success)
            {
                Plugin.Log?.LogWarning(
                    $"[AmmoCounterHud] Swap sound failed to load; throwable swaps are silent: {request.error}");
                yield break;
            }

            AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
            if (clip == null)
            {
                Plugin.Log?.LogWarning(
                    "[AmmoCounterHud] Swap sound decoded as null; throwable swaps are silent.");
                yield break;
            }

            clip.name = "ZENRIRIX_ThrowableSwap";
            // HideAndDontSave keeps the clip out of the hierarchy, off any saved scene, and safe
            // from Resources.UnloadUnusedAssets.
            clip.hideFlags = HideFlags.HideAndDontSave;
            SwapClip = clip;
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning(
                $"[AmmoCounterHud] Swap sound processing failed; throwable swaps are silent: {ex.Message}");
        }
        finally
        {
            // Runs on every path after the send, including the early yield breaks.
            request?.Dispose();
        }
    }
}
