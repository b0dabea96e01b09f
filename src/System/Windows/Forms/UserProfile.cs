using System.Windows.Forms;

namespace System.Windows.Forms
{
#region Enum Definition: UserProfile
	/// <summary>
	/// Enumeration defining the values for the user profile.
	/// </summary>
	public enum UserProfile
	{
		/// <summary>
		/// Undefined is the first member and so the default value, 0.
		/// </summary>
		Undefined,
		NonRoamingUser,
		RoamingUser
	}
#endregion
}
