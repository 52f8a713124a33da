using System.Collections.Generic;
using SELDEREX.Data;
using UnityEngine;

namespace SELDEREX.API
{
    /// <summary>
    /// Collects the odorant commands of the next ODORANT_COMMANDS message. ConnectionManager adds it at runtime;
    /// SELDEREXMessage.CreateMessage reads the commands when it builds the message.
    /// </summary>
    public class OdorantManager : MonoBehaviour
    {
        public static OdorantManager instance;

        private readonly List<OdorantCommand> commands = new List<OdorantCommand>();

        public IReadOnlyList<OdorantCommand> Commands => commands;

        private void Awake()
        {
            instance = this;
        }

        private void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
        }

        public void AddCommand(OdorantCommand command)
        {
            if (command != null)
            {
                commands.Add(command);
            }
        }

        public void ClearCommands()
        {
            commands.Clear();
        }
    }
}
