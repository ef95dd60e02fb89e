using Rewired;

namespace ELLEDEX.InputUtils
{
	public static class RewiredControllerManager
	{
		/// <summary>
		/// Hardware GUID of the game's default gamepad, whose template maps are shown.
		/// </summary>
		private const string s_strDefaultGamepadGuid = "5d1c4c62-3b2e-4f0a-9c67-0e8b1f6a2d41";

		/// <summary>
		/// Id of the controller of that type that Rewired assigned to the player, -1 if none.
		/// </summary>
		public static int iGetControllerid(ControllerType _eControllerType, int _iPlayerId)
		{
			Controller controller = ReInput.players.GetPlayer(_iPlayerId).controllers.assigned.Find(c => c.type == _eControllerType);
			return controller == null ? -1 : controller.id;
		}

		public static string strGetDefaultGamepadGuid()
		{
			return s_strDefaultGamepadGuid;
		}
	}
}
