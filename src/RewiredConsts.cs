namespace RewiredConsts
{
	/// <summary>
	/// Action ids as exported by Rewired's Input Manager.
	/// </summary>
	public static class Actions
	{
		public const int Jump = 0;
		public const int Fire = 1;
		public const int MoveHorizontal = 2;
		public const int Pause = 3;
	}
}
