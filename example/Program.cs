// The host's and the rebinding screen's part: sets up the Rewired stand-in as the Input Manager would,
// then drives ControlMapper through its public calls.
using System;
using System.IO;
using ELLEDEX.InputUtils.ControlMapper;
using Rewired;
using RewiredConsts;
using UnityEngine;

public static class Program
{
	/// <summary>
	/// Rebinds Jump on the keyboard/mouse group, then saves, rebinds again, reverts and restores
	/// the defaults, printing Jump's keyboard binding after each step.
	/// </summary>
	public static void Main()
	{
		SetUpInputManager();
		Player player = ReInput.players.GetPlayer(0);
		// The asset carries only the action id, here Jump's id 0, written into its serialized
		// field.
		RemappableActionData_SO jumpAsset = LoadAsset("RemappableInputAction_Jump", Actions.Jump);
		// false picks the keyboard/mouse group, and the last argument is layout id 0; the tests
		// read both back through ToString and iLayoutId.
		RuntimeElementAssignmentData assignment = new RuntimeElementAssignmentData(player, false, jumpAsset, 0);
		PrintBinding("Default", player);

		ControlMapper.BeginElementAssignment(assignment,
			(mapped) => Console.WriteLine("Mapped callback: " + mapped.actionElementMap),
			(conflicts) => Console.WriteLine("Conflict callback: " + conflicts[0].action.descriptiveName + " loses its binding"),
			() => Console.WriteLine("Ignored callback"),
			() => Console.WriteLine("Finished callback"));
		// The tests expect F1 to be refused: the ignored callback fires, Jump stays on Space and
		// the assignment keeps listening.
		Press(KeyboardKeyCode.F1);
		// F is Fire's default key, so the conflict callback reports Fire and Fire's keyboard
		// binding is deleted. Jump then takes F, the mapped line reads "F -> Jump (Positive)", and
		// finished follows.
		Press(KeyboardKeyCode.F);
		PrintBinding("After pressing F1, then F (bound to Fire)", player);

		// Saving writes GameSettings.txt, where Jump's line becomes 0;Keyboard;0;0;0;Positive;0;F,
		// and sets the state that RevertChanges returns to.
		ControlMapper.SaveChanges();
		Console.WriteLine("Saved game settings:\n" + File.ReadAllText(Path.Combine(Application.persistentDataPath, "GameSettings.txt")));

		// No default binding uses G, so this assignment meets no conflict, and its empty callbacks
		// print nothing.
		ControlMapper.BeginElementAssignment(assignment, (mapped) => { }, (conflicts) => { }, () => { }, () => { });
		Press(KeyboardKeyCode.G);
		PrintBinding("Rebound to G", player);
		// Goes back to the saved state, so Jump is on F again, not G.
		ControlMapper.RevertChanges();
		PrintBinding("Reverted", player);
		// false restores only the keyboard and mouse defaults, which puts Jump back on Space.
		ControlMapper.LoadDefaultMaps(player, false);
		PrintBinding("Defaults restored", player);
	}

	/// <summary>
	/// The actions, default maps and player 0 (keyboard, mouse, joystick) of the game's Input Manager.
	/// </summary>
	public static void SetUpInputManager()
	{
		// Pause is not user assignable. A conflict with its Escape key is therefore protected, and
		// pressing Escape during an assignment changes nothing.
		ReInput.mapping.actions.AddRange(new[] {
			new InputAction { id = Actions.Jump, descriptiveName = "Jump" },
			new InputAction { id = Actions.Fire, descriptiveName = "Fire" },
			new InputAction { id = Actions.MoveHorizontal, descriptiveName = "Move Horizontal", type = InputActionType.Axis },
			new InputAction { id = Actions.Pause, descriptiveName = "Pause", userAssignable = false },
		});
		ControllerMap keyboard = new ControllerMap { controllerType = ControllerType.Keyboard };
		// MoveHorizontal has two keys told apart by pole: A gives the negative side and D the
		// default positive side.
		keyboard.elementMaps.AddRange(new[] {
			new ActionElementMap { actionId = Actions.Jump, keyboardKeyCode = KeyboardKeyCode.Space },
			new ActionElementMap { actionId = Actions.Fire, keyboardKeyCode = KeyboardKeyCode.F },
			new ActionElementMap { actionId = Actions.MoveHorizontal, keyboardKeyCode = KeyboardKeyCode.A, axisContribution = Pole.Negative },
			new ActionElementMap { actionId = Actions.MoveHorizontal, keyboardKeyCode = KeyboardKeyCode.D },
			new ActionElementMap { actionId = Actions.Pause, keyboardKeyCode = KeyboardKeyCode.Escape },
		});
		ControllerMap mouse = new ControllerMap { controllerType = ControllerType.Mouse };
		mouse.elementMaps.Add(new ActionElementMap { actionId = Actions.Fire, elementIdentifierId = 3 });
		ControllerMap joystick = new ControllerMap { controllerType = ControllerType.Joystick };
		joystick.elementMaps.AddRange(new[] {
			new ActionElementMap { actionId = Actions.MoveHorizontal, elementIdentifierId = 0 },
			new ActionElementMap { actionId = Actions.Jump, elementIdentifierId = 4 },
			new ActionElementMap { actionId = Actions.Fire, elementIdentifierId = 5 },
		});
		// The default maps must be in place before the controllers are assigned below, because
		// Assign copies into the player only the default maps that exist at that moment.
		ReInput.mapping.defaultMaps.AddRange(new[] { keyboard, mouse, joystick });

		Player player = new Player { id = 0 };
		player.controllers.Assign(new Controller { type = ControllerType.Keyboard });
		player.controllers.Assign(new Controller { type = ControllerType.Mouse });
		player.controllers.Assign(new Controller { type = ControllerType.Joystick });
		ReInput.players.Add(player);
	}

	/// <summary>
	/// An action asset with its serialized fields set, as the engine loads one.
	/// </summary>
	public static RemappableActionData_SO LoadAsset(string _strName, int _iActionId)
	{
		RemappableActionData_SO asset = ScriptableObject.CreateInstance<RemappableActionData_SO>();
		asset.name = _strName;
		// For Jump this builds {"m_iActionId": 0}; fields the JSON does not name keep their
		// defaults.
		JsonUtility.FromJsonOverwrite("{\"m_iActionId\": " + _iActionId + "}", asset);
		return asset;
	}

	public static void Press(KeyboardKeyCode _eKey)
	{
		// The element id stays 0, so a keyboard binding matches by key alone, and only mappers
		// listening to a keyboard map receive the press.
		ReInput.SimulateInput(new ControllerPollingInfo { controllerType = ControllerType.Keyboard, keyboardKey = _eKey });
	}

	private static void PrintBinding(string _strStep, Player _player)
	{
		// Reads category 0, layout 0 of the keyboard. A missing binding prints as an empty value.
		ControllerMap keyboardMap = ControlMapper.GetControllerMap(ControllerType.Keyboard, _player, 0, 0);
		Console.WriteLine("== {0}: Jump on keyboard = {1}", _strStep, ControlMapper.GetActionElementMap(keyboardMap, Actions.Jump, Pole.Positive));
	}
}
