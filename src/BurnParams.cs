/*
 * Holds the per-burn-point settings as one plain value struct: a flow direction, scalar strengths,
 * a deposit colour and render queue, a pattern transform with an optional window, an optional
 * spot, an optional envelope box, and tile settings. Defaults() returns a filled starting value
 * that callers can adjust field by field.
 */
using UnityEngine;

namespace Obsalor
{
    /// <summary>
    /// Per-burn-point parameters Obsalor drives its material with.
    /// </summary>
    public struct BurnParams
    {
        public Vector3 WorldFlowDir;
        public float BurnMag;
        public float PeakTemp;
        public float TemperGain;
        public float DirPower;
        public float Spread;
        public float Wrap;
        public float RingMask;
        public float Sharpness;
        public float Streak;
        public float NoiseScale;
        public float Pattern;
        public float Bleach;
        public Color DepositColor;
        public int RenderQueue;

        /// <summary>
        /// Defaults() sets this to identity, so pattern coordinates equal the input coordinates
        /// until it is replaced.
        /// </summary>
        public Matrix4x4 PartToPattern;
        /// <summary>
        /// Defaults() leaves this false, and PatternWindowMin and PatternWindowRange at zero.
        /// </summary>
        public bool UsePatternWindow;
        public float PatternWindowMin;
        public float PatternWindowRange;
        public bool SpotEnabled;
        public Vector3 SpotPosPart;
        public float SpotRadius;
        public Vector3 SpotFlowPart;
        public float SpotStretch;
        public float SootGain;
        public float SpotCut;
        public float NoiseWarp;
        public float Matte;

        /// <summary>
        /// Defaults() leaves this false, and EnvelopeMin and EnvelopeMax at the zero vector until
        /// they are set.
        /// </summary>
        public bool UseEnvelope;
        public Vector3 EnvelopeMin;
        public Vector3 EnvelopeMax;
        public float TileSize;
        public float TileLeak;
        public float TileBroken;
        public float TileLength;
        public float TileFan;
        public float TileEdgeWear;
        public float TileStyle;
        public float TileSeed;

        /// <summary>
        /// Each call returns a new struct value. Fields not listed below keep their C# zero values,
        /// for example SpotPosPart, TileStyle and TileSeed.
        /// </summary>
        public static BurnParams Defaults()
        {
            return new BurnParams
            {
                WorldFlowDir = Vector3.down,
                BurnMag = 0f,
                PeakTemp = 0f,
                TemperGain = 1f,
                RingMask = 0f,
                DirPower = 1.2f,
                Spread = 2.0f,
                Wrap = 1.4f,
                Sharpness = 1.6f,
                Streak = 1.0f,
                NoiseScale = 3f,
                Pattern = 0f,
                Bleach = 0f,
                DepositColor = new Color(0.06f, 0.055f, 0.05f),
                RenderQueue = 0,

                PartToPattern = Matrix4x4.identity,
                SpotEnabled = false,
                SpotRadius = 1f,
                SpotFlowPart = Vector3.down,
                SpotStretch = 1f,
                SootGain = 1f,
                SpotCut = 0f,
                NoiseWarp = 0f,
                Matte = 1f,

                TileSize = 0.25f,
                TileLeak = 0.16f,
                TileBroken = 0.01f,
                TileLength = 1.5f,
                TileFan = 6f,
                TileEdgeWear = 1f
            };
        }
    }
}
