/// <summary>
/// The game's server and the app its messages belong to.
/// </summary>
public static class CoreConst {

	/// <summary>
	/// A setting: the start and the tests point it at the server they run.
	/// </summary>
	public static string API_SERVER = "http://localhost:8080/";

	public const string APP_ID = "1";
}
