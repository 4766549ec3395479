// Stand-in for Noah 4's UserManager: the current user's role, as BusinessAPI's store holds it (CurrentUserRole).
using Himsa.Noah.BusinessAPI;

namespace UserManager
{
    public enum RoleID
    {
        Administrator,
        User
    }

    public class UserRole
    {
        public RoleID RoleID { get; set; }
    }

    public class UserManager
    {
        private readonly BusinessAPI _businessAPI;

        public UserManager(BusinessAPI businessAPI)
        {
            _businessAPI = businessAPI;
        }

        /// <summary>
        /// the current user's role; null when no user is logged on
        /// </summary>
        public void SetCurrentUserUM(out UserRole userRole)
        {
            var role = _businessAPI.CurrentUserRole;
            userRole = role == null ? null : new UserRole { RoleID = (RoleID)System.Enum.Parse(typeof(RoleID), role) };
        }
    }
}
