
/*
 * Picks one of two permission panels when the view is constructed, based on the current user's
 * role read from the user service.
 */
namespace FireDB.Views;

public partial class View_Zugriffsberechtigungen : ContentView
{

	public View_Zugriffsberechtigungen()
	{
		InitializeComponent();

        UserData userData = Services.UserService.Instance.ReadUserData();

        // Every role except LandkreisBetrieb sees the member panel, and exactly one panel stays
        // visible.
        if (userData.UserRole != UserDataRoleMember.LandkreisBetrieb)
        {
            MemberView.IsVisible = true;
            LKBView.IsVisible = false;
        }
        else {
            MemberView.IsVisible = false;
            LKBView.IsVisible = true;
        }
	}
}
