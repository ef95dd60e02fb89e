using System;
using System.IO;
using System.Linq;
using Rewired;
using UnityEngine;

namespace ELLEDEX.SaveLoad
{
	public static class SaveLoadManager
	{
		private const string s_strGameSettingsFileName = "GameSettings.txt";

		/// <summary>
		/// Writes the game settings, one line per binding of every player: player, controller type,
		/// category, layout, action, pole, element id, keyboard key.
		/// </summary>
		public static void SaveGameSettingsToStorage(Action _onSavedCallback)
		{
			Directory.CreateDirectory(Application.persistentDataPath);
			File.WriteAllLines(Path.Combine(Application.persistentDataPath, s_strGameSettingsFileName),
				from player in ReInput.players
				from map in player.controllers.maps.all
				from aem in map.elementMaps
				select string.Join(";", player.id, map.controllerType, map.categoryId, map.layoutId, aem.actionId, aem.axisContribution, aem.elementIdentifierId, aem.keyboardKeyCode));
			_onSavedCallback?.Invoke();
		}
	}
}
