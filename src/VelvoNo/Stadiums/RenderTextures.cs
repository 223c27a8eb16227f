/*
 * Destroys a render texture when one is given, swallowing any exception so cleanup never throws.
 */
using UnityEngine;

namespace VelvoNo.Stadiums;

internal static class RenderTextures {
    public static void SafeDestroy(RenderTexture? t) {
        try {
            if (t != null) {
                UnityEngine.Object.Destroy(t);
            }
        } catch {
        }
    }
}
