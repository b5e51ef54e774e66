/*
 * Implements IPersistentDataStore with fixed answers and no storage. Display IDs are built from
 * the serial ID, and user lookups return fixed values, except that an empty password yields 0 and
 * clears the outputs. Only job mode 1 counts as countable, and the job mode list is the same for
 * every language ID.
 */
using System.Collections.Generic;

namespace welveTo
{
    public class MockPersistentDataStore : IPersistentDataStore
    {
        public string GetDisplayId(uint serialId)
        {
            return "MockDisplayId_" + serialId;
        }

        /// <summary>
        /// Any non-empty password gives the same user, ID 1 and auto flag true, with result 10;
        /// null or empty resets all outputs and returns 0.
        /// </summary>
        public uint GetUser(string password, ref uint passwordId, ref string userName, ref bool bAutoFlag)
        {
            if (string.IsNullOrEmpty(password))
            {
                passwordId = 0;
                userName = "";
                bAutoFlag = false;
                return 0;
            }
            passwordId = 1;
            userName = "User";
            bAutoFlag = true;
            return 10;
        }

        public uint GetUser(uint passwordId, ref string userName)
        {
            userName = "User";
            return 10;
        }

        public uint GetTerminalUser(string password, ref uint passwordId, ref string userName)
        {
            passwordId = 1;
            userName = "User";
            return 10;
        }

        /// <summary>
        /// Only job mode 1 is countable; 0, 2 or any other value returns false.
        /// </summary>
        public bool IsJobCountable(int jobmode)
        {
            if (jobmode == 1)
                return true;
            return false;
        }

        public IList<string> GetJobModeList(uint langId)
        {
            return new List<string> { "Idle", "Production" };
        }
    }
}
