/*
 * Carries one rebinding request: the player, whether joystick maps are targeted, the action asset
 * and the layout id. Action id, map category and axis pole are read from the asset on each access
 * rather than copied, so they follow any change to it.
 */
using Rewired;

namespace ELLEDEX.InputUtils.ControlMapper
{
	public class RuntimeElementAssignmentData
	{
		public Player Player { get; private set; }

		public bool bJoystickAssignment { get; private set; }

		public RemappableActionData_SO RemappableActionDataSO { get; private set; }

		/// <summary>
		/// Reading these throws if the request was built with a null action asset.
		/// </summary>
		public int iActionId { get { return RemappableActionDataSO.iActionId; } }
		public int iMapCategoryId { get { return RemappableActionDataSO.iMapCategoryId; } }
		/// <summary>
		/// The layout is the one value set directly by the caller instead of coming from the asset.
		/// </summary>
		public int iLayoutId { get; private set; }
		public Pole eAxisContribution { get { return RemappableActionDataSO.eAxisContribution; } }

		public override string ToString()
		{
			return
				string.Format(
					"Action = {0}\nPlayer = {1}\nJoystick = {2}",
					RemappableActionDataSO.name,
					Player.id,
					bJoystickAssignment
				);
		}

		public RuntimeElementAssignmentData(Player _rePlayer, bool _bJoystickMaps, RemappableActionData_SO _actionDataSO, int _iLayoutId)
		{
			Player = _rePlayer;
			bJoystickAssignment = _bJoystickMaps;
			RemappableActionDataSO = _actionDataSO;
			iLayoutId = _iLayoutId;
		}
	}
}
