/*
 * Rebinds one player action to the next key, mouse element or joystick element the player presses,
 * using Rewired InputMappers. BeginElementAssignment stores the request and the caller's callbacks
 * in static fields, then starts either one joystick mapper or a keyboard and a mouse mapper side
 * by side, each recording into the player's controller map for the action's category and layout.
 * Mapper events come back through OnConflictFound and OnInputMapped, and both a completed mapping
 * and CancelElementAssignment end in FinishInputAssignment, which fires the finished callback and
 * disposes every mapper. Since all state is static, calling Begin again before the first
 * assignment finishes overwrites its callbacks and mapper fields. The public helpers look up or
 * create controller maps, find an action's current binding, and save, reload or reset mappings.
 */
using Rewired;
using System;
using System.Collections.Generic;
using LB_Utility.Unity;
using ELLEDEX.SaveLoad;

namespace ELLEDEX.InputUtils.ControlMapper
{
	public static class ControlMapper
	{
		/// <summary>
		/// Receives the full conflict list the mapper reported, after the conflicting bindings were
		/// told to be replaced.
		/// </summary>
		public delegate void AssignmentConflictEvent(IList<ElementAssignmentConflictInfo> _liConflicts);

		/// <summary>
		/// The keyboard and mouse mappers are set together for a non-joystick assignment, the
		/// joystick mapper alone otherwise; all are null again once FinishInputAssignment runs.
		/// </summary>
		private static InputMapper s_inputMapperKeyboard;

		private static InputMapper s_inputMapperMouse;

		private static InputMapper s_inputMapperJoystick;

		/// <summary>
		/// Raised by the element filter when a press is rejected, so the UI can react; cleared when
		/// the assignment finishes.
		/// </summary>
		private static event Action s_inputIgnoredCallback;

		private static event Action s_finishedCallback;

		private static RuntimeElementAssignmentData s_elementAssignmentData;

		private static Action<InputMapper.InputMappedEventData> s_inputMappedCallback;

		private static AssignmentConflictEvent s_conflictingActionReplacedCallback;

		public static void BeginElementAssignment(RuntimeElementAssignmentData _elementAssignmentData, 
			Action<InputMapper.InputMappedEventData> _inputMappedCallback, 
			AssignmentConflictEvent _conflictingActionReplacedCallback, 
			Action _inputIgnoredCallback, 
			Action _finishedCallback)
		{
            s_conflictingActionReplacedCallback = _conflictingActionReplacedCallback;
            s_inputMappedCallback = _inputMappedCallback;
            s_inputIgnoredCallback = _inputIgnoredCallback;
            s_finishedCallback = _finishedCallback;
			s_elementAssignmentData = _elementAssignmentData;
			// A non-joystick assignment starts two mappers so that either a keyboard key or a
			// mouse element can win.
			if (s_elementAssignmentData.bJoystickAssignment) {
				BeginJoystickElementAssignment();
			}
			else {
				BeginKeyboardMouseElementAssignment();
			}

			DebugHelper.Log (string.Format ("OnBeginElementAssignment\n{0}", s_elementAssignmentData));
        }

		private static void BeginKeyboardMouseElementAssignment()
		{
			s_inputMapperKeyboard = StartInputMapperForControllerType(ControllerType.Keyboard);
			s_inputMapperMouse = StartInputMapperForControllerType (ControllerType.Mouse);
		}

		private static void BeginJoystickElementAssignment()
		{
			s_inputMapperJoystick = StartInputMapperForControllerType (ControllerType.Joystick);
		}

		private static InputMapper StartInputMapperForControllerType(ControllerType _eControllerType)
		{
			// The map is created empty if the player has none yet, so the mapper always has a
			// target to record into.
			ControllerMap cMap = GetControllerMapOrCreateNew(_eControllerType, s_elementAssignmentData.Player, s_elementAssignmentData.iMapCategoryId, s_elementAssignmentData.iLayoutId);
            // The action's existing binding in this map, or null; handing it to the mapper
            // replaces it instead of adding a second binding.
            ActionElementMap replaceMap = GetActionElementMap(cMap, s_elementAssignmentData.iActionId, s_elementAssignmentData.eAxisContribution);
			InputMapper inputMapper = new InputMapper
            {
                options = GetInputMapperOptions(_eControllerType)
            };
            inputMapper.ConflictFoundEvent += OnConflictFound;
			inputMapper.InputMappedEvent += OnInputMapped;

			InputMapper.Context c = GetInputMapperContext(s_elementAssignmentData.iActionId, s_elementAssignmentData.eAxisContribution, cMap, replaceMap);

			// Start only begins listening; the result arrives later through the subscribed events.
			inputMapper.Start(c);

			return inputMapper;
		}

        public static void CancelElementAssignment()
        {
			DebugHelper.Log("CancelElementAssignment");

			// Each mapper is stopped only if it exists, since only one device group was started.
			// Cancelling still runs the finished callback.
			TryCancelElementAssignment (s_inputMapperKeyboard);
			TryCancelElementAssignment (s_inputMapperMouse);
			TryCancelElementAssignment (s_inputMapperJoystick);

			FinishInputAssignment ();
        }

		private static void TryCancelElementAssignment(InputMapper _inputMapper)
		{
			if (_inputMapper == null) {
				return;
			}

			_inputMapper.Stop();
		}

		private static void OnConflictFound(InputMapper.ConflictFoundEventData _eventData)
		{
            // Only the first conflict is logged; the callback below gets the whole list.
            InputAction conflictingAction = _eventData.conflicts[0].action;
            DebugHelper.Log(
				string.Format("OnConflictFound\nTarget Element = {0}\nConflicting Action = {1}\nIs Protected = {2}",
                    _eventData.assignment.elementDisplayName,
					conflictingAction.descriptiveName, 
					_eventData.isProtected)
			);

			// A protected conflict is answered with Ignore, keeping the existing binding; any
			// other conflict is answered with Replace, so the other action loses this element.
			if(_eventData.isProtected)
            {
				_eventData.responseCallback(InputMapper.ConflictResponse.Ignore);
            }
            else
            {
                _eventData.responseCallback(InputMapper.ConflictResponse.Replace);
                s_conflictingActionReplacedCallback(_eventData.conflicts);
				s_conflictingActionReplacedCallback = null;   // Set to null to make sure this is only fired at most once per assignment!
            }
        }

		private static void OnInputMapped(InputMapper.InputMappedEventData _eventData)
		{
			// For keyboard and mouse both mappers hold the action's old binding from their own
			// maps. Example: the action was on the left mouse button and the player presses Space;
			// the keyboard mapper records Space, and here the mouse map's left-button entry is
			// deleted so the action is not bound on both devices.
			if (!s_elementAssignmentData.bJoystickAssignment) {
				InputMapper inputMapperOtherController = _eventData.inputMapper.mappingContext.controllerMap.controllerType == ControllerType.Keyboard ? s_inputMapperMouse : s_inputMapperKeyboard;
				ActionElementMap actionMapToReplaceFromOtherController = inputMapperOtherController.mappingContext.actionElementMapToReplace;
				if (actionMapToReplaceFromOtherController != null) {
					DebugHelper.Log (
						string.Format ("Removing conflicting ActionElementMap from other InputMapper {0}:\n{1}", 
							inputMapperOtherController.mappingContext.controllerMap.controllerType, 
							actionMapToReplaceFromOtherController)
					);
					inputMapperOtherController.mappingContext.controllerMap.DeleteElementMap (actionMapToReplaceFromOtherController.id);
				}
			}

			DebugHelper.Log(string.Format("OnInputMapped\n{0}", _eventData.actionElementMap));
			s_inputMappedCallback(_eventData);
			s_inputMappedCallback = null; // Set to null to make sure this is only fired once per assignment!

			// Disposing both mappers here also stops the other device from mapping a second input.
			FinishInputAssignment ();
		}

		private static void FinishInputAssignment()
		{
			// The finished callback runs once and is cleared; the ignored callback is cleared so
			// later filter calls do nothing.
			s_finishedCallback?.Invoke();
			s_finishedCallback = null;
			s_inputIgnoredCallback = null;

			DisposeInputMapper (ref s_inputMapperKeyboard);
			DisposeInputMapper (ref s_inputMapperMouse);
			DisposeInputMapper (ref s_inputMapperJoystick);
		}

		private static void DisposeInputMapper(ref InputMapper r_inputMapper)
		{
			if (r_inputMapper == null) {
				return;
			}

			// Nulling the field after Clear makes later cancel and dispose calls skip this mapper.
			r_inputMapper.Clear ();
			r_inputMapper = null;
		}

		private static InputMapper.Context GetInputMapperContext(int _iActionId, Pole _eAxisContribution, ControllerMap controllerMap, ActionElementMap actionElementMap)
		{
			// Positive pole maps to the positive half of an axis; any other pole maps to the
			// negative half.
			return new InputMapper.Context
            {
                // Tell the Input Mapper which action we want to map to
                actionId = _iActionId,
                // Controller map to record into
                controllerMap = controllerMap,
				actionElementMapToReplace = actionElementMap,
				actionRange = _eAxisContribution == Pole.Positive ? AxisRange.Positive : AxisRange.Negative
            };
		}

		private static InputMapper.Options GetInputMapperOptions(ControllerType _eAllowedControllerType)
		{
			// Mouse X and Y movement are ignored so moving the mouse cannot become the binding.
			// Key combinations with modifiers are rejected, but a lone modifier key can be bound.
			return new InputMapper.Options
			{
				ignoreMouseXAxis = true,
				ignoreMouseYAxis = true,

				// Record all controller elements
				allowButtons = true,
				allowAxes = true,

                allowKeyboardKeysWithModifiers = false,
			    allowKeyboardModifierKeyAsPrimary = true,

                checkForConflicts = true,
				checkForConflictsWithSelf = true,

				checkForConflictsWithAllPlayers = false,

		        // Specify the Players that should be checked for conflicts
                checkForConflictsWithPlayerIds = new int[] { s_elementAssignmentData.Player.id },

                // Custom callback to determine if a given element is allowed to be mapped
                isElementAllowedCallback = (pollingInfo) => bIsElementAllowedForAssignment(pollingInfo, _eAllowedControllerType)
            };
		}

		private static bool bIsElementAllowedForAssignment(ControllerPollingInfo _pollingInfo, ControllerType _eAllowedControllerType)
		{
            bool bIsAllowed = true;

			// Block input from the wrong device
			bool bIsWrongDevice = _pollingInfo.controllerType != _eAllowedControllerType;
			if (bIsWrongDevice)
			{
				bIsAllowed = false;
			}

			// On a joystick, elements with identifier id 3 or lower are always rejected, and
			// silently.
			bool bIsPollingSystemController = _eAllowedControllerType == ControllerType.Joystick && _pollingInfo.elementIdentifierId <= 3;
			if (bIsPollingSystemController)
			{
				bIsAllowed = false;
			}

			// Block specific keys
			if (_pollingInfo.keyboardKey == KeyboardKeyCode.F1)
			{
				bIsAllowed = false;
			}

			// The ignored callback fires for a wrong device or F1, but not for the silently
			// blocked joystick elements.
			if (!bIsAllowed && !bIsPollingSystemController)
			{
				s_inputIgnoredCallback?.Invoke();
			}

			return bIsAllowed;
        }

		public static ControllerMap GetControllerMapOrCreateNew(ControllerType _eControllerType, Player _rePlayer, int _iMapCategoryId, int _iLayoutId)
		{
			ControllerMap cMap = GetControllerMap (_eControllerType, _rePlayer, _iMapCategoryId, _iLayoutId);
			if (cMap == null) {
				// The new map is read back with GetMap after AddEmptyMap rather than taken from a
				// return value.
				int cID = RewiredControllerManager.iGetControllerid (_eControllerType, _rePlayer.id);
				_rePlayer.controllers.maps.AddEmptyMap(_eControllerType, cID, _iMapCategoryId, _iLayoutId);
				cMap = _rePlayer.controllers.maps.GetMap (_eControllerType, cID, _iMapCategoryId, _iLayoutId);
			}

			return cMap;
		}

		public static ControllerMap GetControllerMap(ControllerType _eControllerType, Player _rePlayer, int _iMapCategoryId, int _iLayoutId)
		{
			int cID = RewiredControllerManager.iGetControllerid (_eControllerType, _rePlayer.id);
			return GetControllerMap (_eControllerType, cID, _rePlayer, _iMapCategoryId, _iLayoutId);
		}

		public static ControllerMap GetControllerMap(ControllerType _eControllerType, int _iControllerId, Player _rePlayer, int _iMapCategoryId, int _iLayoutId)
		{
			return _rePlayer.controllers.maps.GetMap (_eControllerType, _iControllerId, _iMapCategoryId, _iLayoutId);
		}

		public static ControllerMap GetControllerMapInstance(ControllerType _eControllerType, int _iMapCategoryId, int _iLayoutId)
		{
			// Builds the template map from the default gamepad hardware GUID instead of a
			// connected controller.
			ControllerIdentifier ci = new ControllerIdentifier {
				controllerType = _eControllerType,
				controllerId = -1,
				hardwareTypeGuid = new Guid(RewiredControllerManager.strGetDefaultGamepadGuid()),
			};
			return ReInput.mapping.GetControllerMapInstance(ci, _iMapCategoryId, _iLayoutId);
		}

		public static ActionElementMap GetActionElementMapSavedOrDefault(int _iPlayer, Controller _controller, int _iActionId, int _iMapCategoryId, int _iLayoutId, Pole _eAxisContribution)
		{
			ControllerMap controllerMap = ReInput.mapping.GetControllerMapInstanceSavedOrDefault(_iPlayer, _controller, _iMapCategoryId, _iLayoutId);
			return GetActionElementMap (controllerMap, _iActionId, _eAxisContribution);
		}

		public static ActionElementMap GetActionElementMap(ControllerMap _controllerMap, int _iActionId, Pole _eAxisContribution)
		{
			// Button actions return the first binding regardless of pole; axis actions must also
			// match the pole. Example: an axis bound to A for Negative and D for Positive returns
			// the A entry when Negative is asked for.
			if (ReInput.mapping.GetAction(_iActionId).type == InputActionType.Button) {
				return _controllerMap.GetFirstElementMapWithAction (_iActionId, false);
			}

			return _controllerMap.GetFirstElementMapMatch ((aem) => {
				return aem.actionId == _iActionId && aem.axisContribution == _eAxisContribution;
			});
		}

		public static void SaveChanges()
		{
            // The user data store is saved first, then the game settings, so both hold the new
            // bindings.
            ReInput.userDataStore.Save();
            // Call SaveLoadManager because the save in CurrentGame will still use the loaded controls!
            SaveLoadManager.SaveGameSettingsToStorage(null);
            DebugHelper.Log("ReInput.userDataStore.Save()");
        }

		public static void RevertChanges()
		{
            // Reloading the user data store discards unsaved edits made since the last save.
            ReInput.userDataStore.Load();
			DebugHelper.Log("ReInput.userDataStore.Load()");
        }

		public static void LoadDefaultMaps(Player _rePlayer, bool _bJoystickMaps)
		{
            if (_rePlayer == null)
            {
                return;
            }

            // The flag picks which maps are reset: joystick only, or keyboard and mouse together.
            if (_bJoystickMaps)
			{
                _rePlayer.controllers.maps.LoadDefaultMaps(ControllerType.Joystick);
            }
			else
			{
                _rePlayer.controllers.maps.LoadDefaultMaps(ControllerType.Keyboard);
                _rePlayer.controllers.maps.LoadDefaultMaps(ControllerType.Mouse);
            }
        }
    }
}
