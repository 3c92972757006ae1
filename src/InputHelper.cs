public static class InputHelper
{
	// the kinds of input a player is given: a local controller (Rewired) or a remote
	public enum InputDeviceTypes
	{
		Local,
		Remote
	}
}
