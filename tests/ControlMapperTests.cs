using System;
using System.Collections.Generic;
using System.IO;
using ELLEDEX.InputUtils.ControlMapper;
using Rewired;
using RewiredConsts;
using UnityEngine;
using Xunit;

// ControlMapper and the stand-ins keep static state, as in the engine.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ControlMapperTests
{
	private readonly Player m_player;
	/// <summary>
	/// Callback names in firing order; "mapped 0" means the mapped binding belongs to action 0,
	/// Jump.
	/// </summary>
	private readonly List<string> m_callbacks = new List<string>();

	public ControlMapperTests()
	{
		// Without the reset, each test's setup would add a second set of actions, default maps and
		// player 0 to the static lists.
		ReInput.Reset();
		Program.SetUpInputManager();
		m_player = ReInput.players.GetPlayer(0);
		// A fresh folder per test keeps one test's GameSettings.txt from being read by another.
		Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "ELLEDEX.InputUtils.Tests", Guid.NewGuid().ToString());
	}

	/// <summary>
	/// _bJoystick picks the joystick group instead of keyboard/mouse. The layout is always 0 and
	/// the action always Jump.
	/// </summary>
	private void Begin(bool _bJoystick, Player _player = null)
	{
		RuntimeElementAssignmentData data = new RuntimeElementAssignmentData(_player ?? m_player, _bJoystick, Program.LoadAsset("Asset", Actions.Jump), 0);
		ControlMapper.BeginElementAssignment(data,
			(mapped) => m_callbacks.Add("mapped " + mapped.actionElementMap.actionId),
			(conflicts) => m_callbacks.Add("conflict " + conflicts[0].action.descriptiveName + " of " + conflicts.Count),
			() => m_callbacks.Add("ignored"),
			() => m_callbacks.Add("finished"));
	}

	private void Rebind(KeyboardKeyCode _eKey)
	{
		Begin(false);
		Program.Press(_eKey);
	}

	private ActionElementMap Binding(ControllerType _eControllerType, int _iActionId, Pole _ePole = Pole.Positive)
	{
		return ControlMapper.GetActionElementMap(ControlMapper.GetControllerMap(_eControllerType, m_player, 0, 0), _iActionId, _ePole);
	}

	/// <summary>
	/// The keyboard key stays None, so only mouse or joystick bindings with this element id match.
	/// </summary>
	private static void Press(ControllerType _eControllerType, int _iElementId)
	{
		ReInput.SimulateInput(new ControllerPollingInfo { controllerType = _eControllerType, elementIdentifierId = _iElementId });
	}

	[Fact]
	public void KeyPressReplacesKeyboardBindingThenMappedAndFinishedFireOnce()
	{
		Rebind(KeyboardKeyCode.E);
		// The assignment has already finished, so this second key must neither change the binding
		// nor add a callback.
		Program.Press(KeyboardKeyCode.G);

		Assert.Equal(KeyboardKeyCode.E, Binding(ControllerType.Keyboard, Actions.Jump).keyboardKeyCode);
		// The old Space binding is overwritten rather than joined by a second Jump binding.
		Assert.Single(ControlMapper.GetControllerMap(ControllerType.Keyboard, m_player, 0, 0).elementMaps, aem => aem.actionId == Actions.Jump);
		Assert.Equal(new[] { "mapped 0", "finished" }, m_callbacks);
	}

	[Fact]
	public void MouseButtonBindsMouseAndDeletesKeyboardBinding()
	{
		Begin(false);
		Press(ControllerType.Mouse, 7);

		Assert.Equal(7, Binding(ControllerType.Mouse, Actions.Jump).elementIdentifierId);
		// Within the keyboard/mouse group, a mouse button takes Jump away from the keyboard as
		// well.
		Assert.Null(Binding(ControllerType.Keyboard, Actions.Jump));
		Assert.Equal(new[] { "mapped 0", "finished" }, m_callbacks);
	}

	[Fact]
	public void JoystickPassesOverSystemElementsAndRecordsIntoTheAssignedJoysticksMap()
	{
		Player player = new Player { id = 1 };
		// Controller id 2, not 0, checks that the binding lands in the map of the joystick this
		// player actually holds.
		player.controllers.Assign(new Controller { type = ControllerType.Joystick, id = 2 });
		ReInput.players.Add(player);

		Begin(true, player);
		Press(ControllerType.Joystick, 3);
		// Element 3 produces no callback at all, not even ignored.
		Assert.Empty(m_callbacks);
		Press(ControllerType.Joystick, 9);

		Assert.Equal(9, ControlMapper.GetActionElementMap(ControlMapper.GetControllerMap(ControllerType.Joystick, 2, player, 0, 0), Actions.Jump, Pole.Positive).elementIdentifierId);
		Assert.Equal(new[] { "mapped 0", "finished" }, m_callbacks);
	}

	[Fact]
	public void F1IsIgnoredAndTheAssignmentKeepsListening()
	{
		Rebind(KeyboardKeyCode.F1);
		// The refused key leaves the binding on Space while the assignment is still open.
		Assert.Equal(KeyboardKeyCode.Space, Binding(ControllerType.Keyboard, Actions.Jump).keyboardKeyCode);
		Program.Press(KeyboardKeyCode.E);

		Assert.Equal(new[] { "ignored", "mapped 0", "finished" }, m_callbacks);
	}

	[Fact]
	public void ProtectedConflictKeepsListeningAndUnprotectedConflictIsReplaced()
	{
		Rebind(KeyboardKeyCode.Escape);
		Assert.NotNull(Binding(ControllerType.Keyboard, Actions.Pause));
		Assert.Equal(KeyboardKeyCode.Space, Binding(ControllerType.Keyboard, Actions.Jump).keyboardKeyCode);
		// Escape belongs to the unassignable Pause, so the protected conflict leaves every binding
		// as it was and fires no callback.
		Assert.Empty(m_callbacks);

		Program.Press(KeyboardKeyCode.F);
		// F was Fire's only keyboard binding, so replacing it leaves Fire unbound on the keyboard.
		Assert.Null(Binding(ControllerType.Keyboard, Actions.Fire));
		Assert.Equal(KeyboardKeyCode.F, Binding(ControllerType.Keyboard, Actions.Jump).keyboardKeyCode);
		Assert.Equal(new[] { "conflict Fire of 1", "mapped 0", "finished" }, m_callbacks);
	}

	[Fact]
	public void CancelFiresFinishedAndLaterInputChangesNothing()
	{
		Begin(false);
		ControlMapper.CancelElementAssignment();
		Program.Press(KeyboardKeyCode.E);

		Assert.Equal(KeyboardKeyCode.Space, Binding(ControllerType.Keyboard, Actions.Jump).keyboardKeyCode);
		// Cancelling still reports finished, and the mapper is no longer listening afterwards.
		Assert.Equal(new[] { "finished" }, m_callbacks);
	}

	[Fact]
	public void GetControllerMapOrCreateNewReturnsTheExistingMapOrAddsAnEmptyOne()
	{
		Assert.Same(ControlMapper.GetControllerMap(ControllerType.Keyboard, m_player, 0, 0), ControlMapper.GetControllerMapOrCreateNew(ControllerType.Keyboard, m_player, 0, 0));
		Assert.Null(ControlMapper.GetControllerMap(ControllerType.Joystick, m_player, 5, 0));

		ControllerMap created = ControlMapper.GetControllerMapOrCreateNew(ControllerType.Joystick, m_player, 5, 0);
		Assert.Empty(created.elementMaps);
		// The created map is stored in the player, so a later plain lookup finds the same object.
		Assert.Same(created, ControlMapper.GetControllerMap(ControllerType.Joystick, m_player, 5, 0));
	}

	[Fact]
	public void GetActionElementMapTakesAnyPoleForButtonsAndTheRequestedPoleForAxes()
	{
		// Jump is a button bound on the positive pole, yet a lookup asking for Negative still
		// finds it.
		Assert.Equal(KeyboardKeyCode.Space, Binding(ControllerType.Keyboard, Actions.Jump, Pole.Negative).keyboardKeyCode);
		Assert.Equal(KeyboardKeyCode.A, Binding(ControllerType.Keyboard, Actions.MoveHorizontal, Pole.Negative).keyboardKeyCode);
		Assert.Equal(KeyboardKeyCode.D, Binding(ControllerType.Keyboard, Actions.MoveHorizontal, Pole.Positive).keyboardKeyCode);
	}

	[Fact]
	public void GetControllerMapInstanceIsTheDefaultGamepadMapOfNoController()
	{
		Begin(true);
		Press(ControllerType.Joystick, 9);

		ControllerMap template = ControlMapper.GetControllerMapInstance(ControllerType.Joystick, 0, 0);
		// The template belongs to no controller, so its controller id is -1.
		Assert.Equal(-1, template.controllerId);
		// Still 4 after the player's joystick was rebound to 9, so the template is independent of
		// the player's maps.
		Assert.Equal(4, ControlMapper.GetActionElementMap(template, Actions.Jump, Pole.Positive).elementIdentifierId);
	}

	[Fact]
	public void GetActionElementMapSavedOrDefaultReadsTheSavedMapElseTheDefault()
	{
		// The keyboard is the first controller that SetUpInputManager assigns.
		Controller keyboard = m_player.controllers.assigned[0];
		Rebind(KeyboardKeyCode.E);
		// With nothing saved yet, the lookup falls back to the default Space even though the live
		// binding is E.
		Assert.Equal(KeyboardKeyCode.Space, ControlMapper.GetActionElementMapSavedOrDefault(0, keyboard, Actions.Jump, 0, 0, Pole.Positive).keyboardKeyCode);

		ControlMapper.SaveChanges();
		Assert.Equal(KeyboardKeyCode.E, ControlMapper.GetActionElementMapSavedOrDefault(0, keyboard, Actions.Jump, 0, 0, Pole.Positive).keyboardKeyCode);
	}

	[Fact]
	public void SaveChangesWritesTheNewBindingToTheGameSettings()
	{
		Rebind(KeyboardKeyCode.E);
		ControlMapper.SaveChanges();

		string strSettings = File.ReadAllText(Path.Combine(Application.persistentDataPath, "GameSettings.txt"));
		// Fields in order: player 0, Keyboard, category 0, layout 0, action 0 (Jump), Positive,
		// element 0, key E.
		Assert.Contains("0;Keyboard;0;0;0;Positive;0;E", strSettings);
		// No other default binding uses Space, so once Jump moves, Space is gone from the whole
		// file.
		Assert.DoesNotContain("Space", strSettings);
	}

	[Fact]
	public void RevertChangesRestoresTheLastSavedBinding()
	{
		Rebind(KeyboardKeyCode.E);
		ControlMapper.SaveChanges();
		Rebind(KeyboardKeyCode.G);

		ControlMapper.RevertChanges();
		// Reverting discards the unsaved G and goes back to E, the last saved binding.
		Assert.Equal(KeyboardKeyCode.E, Binding(ControllerType.Keyboard, Actions.Jump).keyboardKeyCode);
	}

	[Fact]
	public void LoadDefaultMapsRestoresOnlyTheRequestedDeviceGroup()
	{
		Begin(true);
		Press(ControllerType.Joystick, 9);
		Begin(false);
		Press(ControllerType.Mouse, 7);

		// The test only requires a null player not to throw.
		ControlMapper.LoadDefaultMaps(null, true);
		ControlMapper.LoadDefaultMaps(m_player, true);
		Assert.Equal(4, Binding(ControllerType.Joystick, Actions.Jump).elementIdentifierId);
		// Restoring only the joystick group leaves the keyboard binding that the mouse press
		// deleted still missing.
		Assert.Null(Binding(ControllerType.Keyboard, Actions.Jump));

		ControlMapper.LoadDefaultMaps(m_player, false);
		Assert.Equal(KeyboardKeyCode.Space, Binding(ControllerType.Keyboard, Actions.Jump).keyboardKeyCode);
		// The keyboard/mouse restore also drops the mouse's Jump on 7, since the default mouse map
		// binds only Fire.
		Assert.Null(Binding(ControllerType.Mouse, Actions.Jump));
	}

	[Fact]
	public void AssetDefaultsAndAssignmentDataReadThroughToTheAsset()
	{
		RemappableActionData_SO asset = ScriptableObject.CreateInstance<RemappableActionData_SO>();
		// A new asset defaults to pole Positive, layout -1 and remappable.
		Assert.Equal((Pole.Positive, -1, true), (asset.eAxisContribution, asset.iLayoutId, asset.bRemappable));

		asset.name = "Move";
		RuntimeElementAssignmentData data = new RuntimeElementAssignmentData(m_player, true, asset, 1);
		JsonUtility.FromJsonOverwrite("{\"m_iActionId\": 2, \"m_iMapCategoryId\": 3, \"m_eAxisContribution\": 1}", asset);
		// The data was built before these fields were set yet reports the new values, so it reads
		// the asset on each access. m_eAxisContribution 1 gives Pole.Negative.
		Assert.Equal((2, 3, Pole.Negative, 1), (data.iActionId, data.iMapCategoryId, data.eAxisContribution, data.iLayoutId));
		Assert.Equal("Action = Move\nPlayer = 0\nJoystick = True", data.ToString());
	}
}
