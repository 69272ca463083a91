// Stand-in for Environmental Visual Enhancements' Volumetric Clouds: the cloud layers come from the
// host's EVE_CLOUDS nodes (name, body, centre, radius, coverage, enabled), and a layer's coverage
// is largest at its centre and falls to 0 at its radius.
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Atmosphere
{
    public class CloudsManager
    {
        /// <summary>The layers as the config holds them now; a malformed node throws.</summary>
        public static List<CloudsObject> GetObjectList()
        {
            var layers = new List<CloudsObject>();
            foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes("EVE_CLOUDS"))
                layers.Add(new CloudsObject(node));
            return layers;
        }
    }

    public class CloudsObject
    {
        public string Name { get; }
        public string Body { get; }
        public CloudsRaymarchedVolume LayerRaymarchedVolume { get; }

        internal CloudsObject(ConfigNode node)
        {
            Name = node.GetValue("name");
            Body = node.GetValue("body");
            string[] c = node.GetValue("centre").Split(',');
            LayerRaymarchedVolume = new CloudsRaymarchedVolume
            {
                centre = new Vector3(Number(c[0]), Number(c[1]), Number(c[2])),
                radius = Number(node.GetValue("radius")),
                coverage = Number(node.GetValue("coverage")),
                enabled = node.GetValue("enabled") != "false",
            };
        }

        static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
    }

    public class CloudsRaymarchedVolume
    {
        internal Vector3 centre;
        internal float radius, coverage;
        public bool enabled { get; set; }

        public float SampleCoverage(Vector3 worldPos, ref float cloudType, bool erosion)
        {
            cloudType = 0f;
            return coverage * Mathf.Clamp01(1f - (worldPos - centre).magnitude / radius);
        }
    }
}
