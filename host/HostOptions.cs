/*
 * Turns the host's command-line arguments into the settings the session starts from. Options must
 * match exactly. A bare argument becomes the scene name, and a later one replaces an earlier one.
 * A zero screen size or a null platform means the scene's own values apply.
 */
using System;
using System.IO;
using UnityEngine;

namespace Quarira.Host
{
    // The host's command line: SCENE [--data DIR] [--platform android|ios|windows|osx|linux] [--screen WxH] [--no-device]
    public sealed class HostOptions
    {
        public string Scene;
        public string DataPath;
        public RuntimePlatform? Platform;
        public int ScreenWidth;
        public int ScreenHeight;
        public bool NoDevice;

        public static HostOptions Parse(string[] args)
        {
            var options = new HostOptions();
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                switch (arg)
                {
                    case "--data":
                        // Options with a value consume the next argument. A relative --data path
                        // is resolved against the current directory.
                        options.DataPath = Path.GetFullPath(args[++i]);
                        break;
                    case "--platform":
                        options.Platform = ParsePlatform(args[++i]);
                        break;
                    case "--screen":
                        // For example, "1920X1080" is lowercased and split into 1920 and 1080.
                        string[] size = args[++i].ToLowerInvariant().Split('x');
                        options.ScreenWidth = int.Parse(size[0]);
                        options.ScreenHeight = int.Parse(size[1]);
                        break;
                    case "--no-device":
                        options.NoDevice = true;
                        break;
                    default:
                        // Any other argument starting with "--" is rejected, so a scene name
                        // cannot begin with "--".
                        if (arg.StartsWith("--", StringComparison.Ordinal))
                        {
                            throw new ArgumentException("unknown option " + arg);
                        }

                        options.Scene = arg;
                        break;
                }
            }

            return options;
        }

        public static RuntimePlatform ParsePlatform(string name)
        {
            // Names match without regard to case; for example, "iOS" gives IPhonePlayer.
            switch (name.ToLowerInvariant())
            {
                case "android": return RuntimePlatform.Android;
                case "ios": return RuntimePlatform.IPhonePlayer;
                case "windows": return RuntimePlatform.WindowsPlayer;
                case "osx": return RuntimePlatform.OSXPlayer;
                case "linux": return RuntimePlatform.LinuxPlayer;
                default: throw new ArgumentException("unknown platform " + name);
            }
        }
    }
}
