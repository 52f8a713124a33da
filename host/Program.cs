/*
 * Parses the command line, checks the scene name against the known scenes and starts a session in
 * real time. A background thread feeds console lines into a blocking queue. The main loop then
 * runs one queued command or, if none arrives within the frame timeout, steps the Unity host once.
 * The loop ends when the host asks to quit, when input ends and the queue is drained, or when a
 * command's Run returns false. Exit code 2 means bad options, 1 means an unknown scene and 0 means
 * a normal stop.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using UnityEngine;

namespace Quarira.Host
{
    // dotnet run --project host -- SCENE [--data DIR] [--platform android|ios|windows|osx|linux] [--screen WxH] [--no-device]
    public static class Program
    {
        public static int Main(string[] args)
        {
            HostOptions options;
            try
            {
                options = HostOptions.Parse(args);
            }
            catch (Exception error)
            {
                Console.Error.WriteLine(error.Message);
                return 2;
            }

            // A null scene name is looked up as an empty string, so a missing SCENE argument
            // reports the list of known scenes instead of throwing.
            if (Scenes.Find(options.Scene ?? string.Empty) == null)
            {
                Console.Error.WriteLine("Unknown scene '" + options.Scene + "'. Known scenes: " +
                                        string.Join(", ", Scenes.All.ConvertAll(scene => scene.Name)));
                return 1;
            }

            HostSession session = HostSession.Start(options, virtualClock: false);
            var commands = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    commands.Add(line);
                }

                // Marking the queue complete at end of input lets IsCompleted turn true once every
                // queued line has been taken, which is what lets the main loop exit.
                commands.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();

            while (!UnityHost.QuitRequested)
            {
                // The timeout is 1000 / 60 in integer math, which is 16 ms. A command that arrives
                // takes the place of that iteration's Step.
                if (commands.TryTake(out string command, 1000 / 60))
                {
                    if (!session.Run(command))
                    {
                        break;
                    }
                }
                else if (commands.IsCompleted)
                {
                    break;
                }
                else
                {
                    UnityHost.Step();
                }
            }

            session.Stop();
            return 0;
        }
    }
}
