/*
 * Static facade over the Version class: each property and method except IsTrialVersion passes
 * straight through to the same-named member of Version, so all licensing state is held there and
 * not here.
 */
using System;

namespace Alreno.Classes.Constraint
{
    /// <summary>
    /// Allow user to use limited features.
    /// </summary>
    public static class ConstraintManager
    {
        #region Properties

        /// <summary>
        /// The setter writes through to Version, so later reads here and in IsTrialVersion see the
        /// new value.
        /// </summary>
        public static string TalmedorVersion
        {
            get
            {
                return Version.TalmedorVersion;
            }
            set
            {
                Version.TalmedorVersion = value;
            }
        }

        public static bool IsTrialVersion
        {
            get
            {
                return !TalmedorVersion.ToLower().Equals("Trial".ToLower()) || true;
            }
        }

        public static int NumTriesLeft(string deviceId)
        {
            return Version.NumTriesLeft(deviceId);
        }

        public static string DeviceId
        {
            get
            {
                return Version.DeviceId;
            }
        }
        #endregion

        public static string MD5Encrypt(string deviceId)
        {
            return Version.MD5Encrypt(deviceId);
        }

        public static bool Encrypt(string serialCode)
        {
            return Version.Encrypt(serialCode);
        }

        /// <summary>
        /// Passes the caller's current count to Version; nothing is returned, so read NumTriesLeft
        /// afterwards to see the result.
        /// </summary>
        public static void DeductTries(int currentTries)
        {
            Version.DeductTries(currentTries);
        }
    }
}
