/*
 * Lists every scene the host can build, each with its name, target platform, screen size in pixels
 * and builder, and registers each builder with UnityHost under its name. Find looks up a single
 * entry by its exact name.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Quarira.Host
{
    // One builder per scene, doing what Unity's scene load does: the objects the code looks up, with the components it reads.
    public static partial class Scenes
    {
        /// <summary>
        /// Width and Height are in pixels. The Android scenes use a portrait 1080×2340, the Windows
        /// ones landscape sizes.
        /// </summary>
        public sealed class SceneDefinition
        {
            public string Name;
            public RuntimePlatform Platform;
            public int Width;
            public int Height;
            public Action Build;
        }

        /// <summary>
        /// Every name here is unique, so the entry Find returns is the only match.
        /// </summary>
        public static readonly List<SceneDefinition> All = new List<SceneDefinition>
        {
            new SceneDefinition { Name = "MainMobile", Platform = RuntimePlatform.Android, Width = 1080, Height = 2340, Build = BuildMainMobile },
            new SceneDefinition { Name = "Desktop", Platform = RuntimePlatform.WindowsPlayer, Width = 1440, Height = 900, Build = BuildDesktop },
            new SceneDefinition { Name = "Admin", Platform = RuntimePlatform.WindowsPlayer, Width = 1280, Height = 800, Build = BuildAdmin },
            new SceneDefinition { Name = "Tiltify", Platform = RuntimePlatform.WindowsPlayer, Width = 1440, Height = 900, Build = BuildTiltify },
            new SceneDefinition { Name = "Minigames", Platform = RuntimePlatform.Android, Width = 1080, Height = 2340, Build = BuildMinigames },
            new SceneDefinition { Name = "ScentMatch", Platform = RuntimePlatform.Android, Width = 1080, Height = 2340, Build = BuildScentMatch },
            new SceneDefinition { Name = "Taltelio", Platform = RuntimePlatform.WindowsPlayer, Width = 1920, Height = 1080, Build = BuildTaltelio },
            new SceneDefinition { Name = "Studio", Platform = RuntimePlatform.WindowsPlayer, Width = 1920, Height = 1080, Build = BuildStudio },
        };

        /// <summary>
        /// List.Find compares names case-sensitively and returns null when no scene has that name.
        /// </summary>
        public static SceneDefinition Find(string name)
        {
            return All.Find(scene => scene.Name == name);
        }

        public static void RegisterAll()
        {
            foreach (SceneDefinition scene in All)
            {
                // The Build delegate is handed over without being invoked, so no scene is built
                // here.
                UnityHost.RegisterScene(scene.Name, scene.Build);
            }
        }
    }
}
