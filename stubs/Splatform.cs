// Stand-in for the Splatform platform layer, which cannot be had here: no platform user until a caller signs
// one in, as on a machine with no platform user.
namespace Splatform
{
    public static class PlatformManager
    {
        public static DistributionPlatform DistributionPlatform { get; private set; }

        /// <summary>
        /// Signs the platform user with this id in; null signs the user out.
        /// </summary>
        public static void SignIn(string userId)
        {
            DistributionPlatform = userId == null ? null : new DistributionPlatform { LocalUser = new LocalUser { IsSignedIn = true, PlatformUserID = new PlatformUserID(userId) } };
        }
    }

    public class DistributionPlatform
    {
        public LocalUser LocalUser;
    }

    public class LocalUser
    {
        public bool IsSignedIn;
        public PlatformUserID PlatformUserID;
    }

    public struct PlatformUserID
    {
        private readonly string m_id;

        public PlatformUserID(string id)
        {
            m_id = id;
        }

        public override string ToString() => m_id;
    }
}
