// Stand-in for the Rewired input system and the input devices, which no registry serves: the members
// that the project, the example and the tests call, doing the work in memory. The Input Manager's
// configuration (actions, default maps, players) is filled by the caller; ReInput.SimulateInput
// stands for one element pressed on a device.
using System;
using System.Collections.Generic;
using System.Linq;
using Rewired.Data;

namespace Rewired
{
	public enum ControllerType { Keyboard, Mouse, Joystick }

	public enum Pole { Positive, Negative }

	public enum AxisRange { Positive, Negative }

	public enum InputActionType { Button, Axis }

	public enum KeyboardKeyCode { None, A, D, E, F, G, Space, Escape, F1 }

	public class ActionIdPropertyAttribute : Attribute
	{
		public ActionIdPropertyAttribute(Type _type) { }
	}

	public class InputAction
	{
		public int id;
		public string descriptiveName;
		public InputActionType type;
		public bool userAssignable = true;
	}

	/// <summary>
	/// One binding of an action to an element of a controller.
	/// </summary>
	public class ActionElementMap
	{
		private static int s_iLastId;

		public int id = ++s_iLastId;
		public int actionId;
		public Pole axisContribution;
		public int elementIdentifierId;
		public KeyboardKeyCode keyboardKeyCode;

		public bool bIsElement(ControllerPollingInfo _pollingInfo)
		{
			return elementIdentifierId == _pollingInfo.elementIdentifierId && keyboardKeyCode == _pollingInfo.keyboardKey;
		}

		public ActionElementMap Copy()
		{
			return new ActionElementMap { actionId = actionId, axisContribution = axisContribution, elementIdentifierId = elementIdentifierId, keyboardKeyCode = keyboardKeyCode };
		}

		internal static string strElementName(KeyboardKeyCode _eKey, int _iElementId)
		{
			return _eKey != KeyboardKeyCode.None ? _eKey.ToString() : "Element " + _iElementId;
		}

		public override string ToString()
		{
			return string.Format("{0} -> {1} ({2})", strElementName(keyboardKeyCode, elementIdentifierId), ReInput.mapping.GetAction(actionId).descriptiveName, axisContribution);
		}
	}

	public class ControllerMap
	{
		public ControllerType controllerType;
		public int controllerId;
		public int categoryId;
		public int layoutId;
		public readonly List<ActionElementMap> elementMaps = new List<ActionElementMap>();

		public bool bIs(ControllerType _eControllerType, int _iCategoryId, int _iLayoutId)
		{
			return controllerType == _eControllerType && categoryId == _iCategoryId && layoutId == _iLayoutId;
		}

		public ControllerMap Copy(int _iControllerId)
		{
			ControllerMap copy = new ControllerMap { controllerType = controllerType, controllerId = _iControllerId, categoryId = categoryId, layoutId = layoutId };
			copy.elementMaps.AddRange(elementMaps.Select(aem => aem.Copy()));
			return copy;
		}

		public void DeleteElementMap(int _iElementMapId)
		{
			elementMaps.RemoveAll(aem => aem.id == _iElementMapId);
		}

		/// <summary>
		/// Ignores _bSkipDisabledMaps and returns the first map with the action. Rewired, with the
		/// flag set, passes over disabled element maps.
		/// </summary>
		public ActionElementMap GetFirstElementMapWithAction(int _iActionId, bool _bSkipDisabledMaps)
		{
			return elementMaps.Find(aem => aem.actionId == _iActionId);
		}

		public ActionElementMap GetFirstElementMapMatch(Predicate<ActionElementMap> _predicate)
		{
			return elementMaps.Find(_predicate);
		}
	}

	public class Controller
	{
		public ControllerType type;
		public int id;
	}

	public struct ControllerIdentifier
	{
		public ControllerType controllerType;
		public int controllerId;
		public Guid hardwareTypeGuid;
	}

	public struct ControllerPollingInfo
	{
		public ControllerType controllerType;
		public int elementIdentifierId;
		public KeyboardKeyCode keyboardKey;
	}

	public class Player
	{
		public int id;
		public readonly PlayerControllers controllers = new PlayerControllers();
	}

	public class PlayerControllers
	{
		public readonly List<Controller> assigned = new List<Controller>();
		public readonly PlayerMaps maps;

		public PlayerControllers()
		{
			maps = new PlayerMaps(assigned);
		}

		/// <summary>
		/// Assigns the controller to the player, who gets copies of its default maps.
		/// </summary>
		public void Assign(Controller _controller)
		{
			assigned.Add(_controller);
			maps.AddDefaultMaps(_controller);
		}
	}

	public class PlayerMaps
	{
		private readonly List<Controller> m_assigned;

		public List<ControllerMap> all = new List<ControllerMap>();

		public PlayerMaps(List<Controller> _assigned)
		{
			m_assigned = _assigned;
		}

		public ControllerMap GetMap(ControllerType _eControllerType, int _iControllerId, int _iCategoryId, int _iLayoutId)
		{
			return all.Find(map => map.bIs(_eControllerType, _iCategoryId, _iLayoutId) && map.controllerId == _iControllerId);
		}

		public void AddEmptyMap(ControllerType _eControllerType, int _iControllerId, int _iCategoryId, int _iLayoutId)
		{
			all.Add(new ControllerMap { controllerType = _eControllerType, controllerId = _iControllerId, categoryId = _iCategoryId, layoutId = _iLayoutId });
		}

		public void LoadDefaultMaps(ControllerType _eControllerType)
		{
			all.RemoveAll(map => map.controllerType == _eControllerType);
			m_assigned.FindAll(c => c.type == _eControllerType).ForEach(AddDefaultMaps);
		}

		internal void AddDefaultMaps(Controller _controller)
		{
			all.AddRange(ReInput.mapping.defaultMaps.Where(map => map.controllerType == _controller.type).Select(map => map.Copy(_controller.id)));
		}
	}

	public class PlayerList : List<Player>
	{
		public Player GetPlayer(int _iPlayerId)
		{
			return Find(player => player.id == _iPlayerId);
		}
	}

	public class Mapping
	{
		public readonly List<InputAction> actions = new List<InputAction>();
		public readonly List<ControllerMap> defaultMaps = new List<ControllerMap>();

		public InputAction GetAction(int _iActionId)
		{
			return actions.Find(action => action.id == _iActionId);
		}

		public ControllerMap GetControllerMapInstance(ControllerIdentifier _identifier, int _iCategoryId, int _iLayoutId)
		{
			// hardwareTypeGuid is ignored: the map is chosen by controller type alone. Rewired
			// picks a joystick's map by its hardware type.
			return defaultMaps.Find(map => map.bIs(_identifier.controllerType, _iCategoryId, _iLayoutId))?.Copy(_identifier.controllerId);
		}

		public ControllerMap GetControllerMapInstanceSavedOrDefault(int _iPlayerId, Controller _controller, int _iCategoryId, int _iLayoutId)
		{
			ControllerMap saved = ReInput.userDataStore.GetSavedMap(_iPlayerId, _controller, _iCategoryId, _iLayoutId);
			return saved != null ? saved.Copy(_controller.id) : GetControllerMapInstance(new ControllerIdentifier { controllerType = _controller.type, controllerId = _controller.id }, _iCategoryId, _iLayoutId);
		}
	}

	public static class ReInput
	{
		private static readonly List<InputMapper> s_listeningMappers = new List<InputMapper>();

		public static Mapping mapping;
		public static PlayerList players;
		public static UserDataStore userDataStore;

		static ReInput()
		{
			Reset();
		}

		/// <summary>
		/// Empties the configuration, as a new start of the engine does.
		/// </summary>
		public static void Reset()
		{
			mapping = new Mapping();
			players = new PlayerList();
			userDataStore = new UserDataStore();
			s_listeningMappers.Clear();
		}

		/// <summary>
		/// One element pressed on a device, handed to every mapper listening to a map of that type.
		/// </summary>
		public static void SimulateInput(ControllerPollingInfo _pollingInfo)
		{
			foreach (InputMapper inputMapper in s_listeningMappers.ToList()) {
				if (s_listeningMappers.Contains(inputMapper) && inputMapper.mappingContext.controllerMap.controllerType == _pollingInfo.controllerType) {
					inputMapper.Poll(_pollingInfo);
				}
			}
		}

		internal static void SetListening(InputMapper _inputMapper, bool _bListening)
		{
			s_listeningMappers.Remove(_inputMapper);
			if (_bListening) {
				s_listeningMappers.Add(_inputMapper);
			}
		}
	}

	public class ElementAssignmentConflictInfo
	{
		public InputAction action;
		internal ControllerMap controllerMap;
		internal ActionElementMap elementMap;
	}

	public class InputMapper
	{
		public enum ConflictResponse { Ignore, Replace }

		public class Options
		{
			public bool ignoreMouseXAxis, ignoreMouseYAxis, allowButtons, allowAxes, allowKeyboardKeysWithModifiers, allowKeyboardModifierKeyAsPrimary;
			public bool checkForConflicts, checkForConflictsWithSelf, checkForConflictsWithAllPlayers;
			public int[] checkForConflictsWithPlayerIds;
			public Func<ControllerPollingInfo, bool> isElementAllowedCallback;
		}

		public class Context
		{
			public int actionId;
			public ControllerMap controllerMap;
			public ActionElementMap actionElementMapToReplace;
			public AxisRange actionRange;
		}

		public class InputMappedEventData
		{
			public InputMapper inputMapper;
			public ActionElementMap actionElementMap;
		}

		public class ElementAssignment
		{
			public string elementDisplayName;
		}

		public class ConflictFoundEventData
		{
			public IList<ElementAssignmentConflictInfo> conflicts;
			public ElementAssignment assignment;
			public bool isProtected;
			public Action<ConflictResponse> responseCallback;
		}

		public Options options;

		public Context mappingContext { get; private set; }

		public event Action<ConflictFoundEventData> ConflictFoundEvent;

		public event Action<InputMappedEventData> InputMappedEvent;

		public void Start(Context _context)
		{
			mappingContext = _context;
			ReInput.SetListening(this, true);
		}

		public void Stop()
		{
			ReInput.SetListening(this, false);
		}

		public void Clear()
		{
			Stop();
			ConflictFoundEvent = null;
			InputMappedEvent = null;
		}

		/// <summary>
		/// Of the options, only isElementAllowedCallback and the conflict-check fields are read
		/// here. The allowButtons, allowAxes, mouse-axis and modifier-key options have no effect,
		/// unlike in Rewired, where they filter which polled elements may be mapped.
		/// </summary>
		internal void Poll(ControllerPollingInfo _pollingInfo)
		{
			if (!options.isElementAllowedCallback(_pollingInfo)) {
				return;
			}

			ActionElementMap actionElementMap = mappingContext.actionElementMapToReplace;
			List<ElementAssignmentConflictInfo> conflicts = (
				from player in ReInput.players
				where options.checkForConflicts && (options.checkForConflictsWithAllPlayers || options.checkForConflictsWithPlayerIds.Contains(player.id))
				from map in player.controllers.maps.all
				where map.controllerType == _pollingInfo.controllerType
				from aem in map.elementMaps
				where aem.bIsElement(_pollingInfo) && aem != actionElementMap && (options.checkForConflictsWithSelf || aem.actionId != mappingContext.actionId)
				select new ElementAssignmentConflictInfo { action = ReInput.mapping.GetAction(aem.actionId), controllerMap = map, elementMap = aem }
			).ToList();
			if (conflicts.Count > 0) {
				// The response must be given inside the ConflictFoundEvent handler itself. A
				// callback made later changes nothing, the press is dropped as Ignore, and the
				// mapper keeps listening. Rewired's InputMapper instead waits until
				// responseCallback is called.
				ConflictResponse eResponse = ConflictResponse.Ignore;
				ConflictFoundEvent?.Invoke(new ConflictFoundEventData {
					conflicts = conflicts,
					assignment = new ElementAssignment { elementDisplayName = ActionElementMap.strElementName(_pollingInfo.keyboardKey, _pollingInfo.elementIdentifierId) },
					isProtected = conflicts.Any(conflict => !conflict.action.userAssignable),
					responseCallback = (_eResponse) => eResponse = _eResponse
				});
				if (eResponse == ConflictResponse.Ignore) {
					return;
				}
				conflicts.ForEach(conflict => conflict.controllerMap.DeleteElementMap(conflict.elementMap.id));
			}

			if (actionElementMap == null) {
				actionElementMap = new ActionElementMap { actionId = mappingContext.actionId, axisContribution = mappingContext.actionRange == AxisRange.Positive ? Pole.Positive : Pole.Negative };
				mappingContext.controllerMap.elementMaps.Add(actionElementMap);
			}
			actionElementMap.elementIdentifierId = _pollingInfo.elementIdentifierId;
			actionElementMap.keyboardKeyCode = _pollingInfo.keyboardKey;
			Stop();
			InputMappedEvent?.Invoke(new InputMappedEventData { inputMapper = this, actionElementMap = actionElementMap });
		}
	}
}

namespace Rewired.Data
{
	/// <summary>
	/// Keeps a copy of every player's maps, standing for the storage that the real store writes.
	/// </summary>
	public class UserDataStore
	{
		private Dictionary<int, List<ControllerMap>> m_savedMaps;

		public void Save()
		{
			m_savedMaps = ReInput.players.ToDictionary(player => player.id, player => CopyAll(player.controllers.maps.all));
		}

		public void Load()
		{
			foreach (Player player in ReInput.players) {
				if (m_savedMaps != null && m_savedMaps.TryGetValue(player.id, out List<ControllerMap> savedMaps)) {
					player.controllers.maps.all = CopyAll(savedMaps);
				}
			}
		}

		internal ControllerMap GetSavedMap(int _iPlayerId, Controller _controller, int _iCategoryId, int _iLayoutId)
		{
			if (m_savedMaps == null || !m_savedMaps.TryGetValue(_iPlayerId, out List<ControllerMap> savedMaps)) {
				return null;
			}
			return savedMaps.Find(map => map.bIs(_controller.type, _iCategoryId, _iLayoutId) && map.controllerId == _controller.id);
		}

		private static List<ControllerMap> CopyAll(List<ControllerMap> _maps)
		{
			return _maps.Select(map => map.Copy(map.controllerId)).ToList();
		}
	}
}
