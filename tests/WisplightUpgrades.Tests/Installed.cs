internal static partial class Host
{
	/// <summary>
	/// The mod names this test project's Host counts as installed.
	/// </summary>
	private static readonly string[] Installed = { "WisplightUpgrades", "Jewelcrafting", "ConditionalConfigSync", "ZenUI" };
}
