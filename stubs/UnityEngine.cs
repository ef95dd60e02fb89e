// Plain stand-in for the Unity engine, which is not rebuilt here: only what the project, the example
// and the tests call.
using System;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
	public class ScriptableObject
	{
		public string name;

		public static T CreateInstance<T>() where T : ScriptableObject, new()
		{
			return new T();
		}
	}

	public static class Debug
	{
		public static void Log(object _message)
		{
			Console.WriteLine(_message);
		}
	}

	public static class Application
	{
		public static string persistentDataPath = Path.Combine(Path.GetTempPath(), "ELLEDEX.InputUtils");
	}

	public static class JsonUtility
	{
		/// <summary>
		/// Sets the serialized fields named in the JSON, as the engine does when it loads an asset.
		/// </summary>
		public static void FromJsonOverwrite(string _strJson, object _target)
		{
			foreach (JsonProperty property in JsonDocument.Parse(_strJson).RootElement.EnumerateObject()) {
				FieldInfo field = _target.GetType().GetField(property.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				field.SetValue(_target, property.Value.Deserialize(field.FieldType));
			}
		}
	}

	public class SerializeField : Attribute { }

	public class TooltipAttribute : Attribute
	{
		public TooltipAttribute(string _strTooltip) { }
	}

	public class MinAttribute : Attribute
	{
		public MinAttribute(float _fMin) { }
	}

	public class CreateAssetMenuAttribute : Attribute
	{
		public string fileName;
		public string menuName;
	}
}
