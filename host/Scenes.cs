using System;
using System.Collections.Generic;
using UnityEngine;

namespace Quarira.Host
{
    // One builder per scene, doing what Unity's scene load does: the objects the code looks up, with the components it reads.
    public static partial class Scenes
    {
        public sealed class SceneDefinition
        {
            public string Name;
            public RuntimePlatform Platform;
            public int Width;
            public int Height;
            public Action Build;
        }

        public static readonly List<SceneDefinition> All = new List<SceneDefinition>
        {
        };

        public static SceneDefinition Find(string name)
        {
            return All.Find(scene => scene.Name == name);
        }

        public static void RegisterAll()
        {
            foreach (SceneDefinition scene in All)
            {
                UnityHost.RegisterScene(scene.Name, scene.Build);
            }
        }
    }
}
