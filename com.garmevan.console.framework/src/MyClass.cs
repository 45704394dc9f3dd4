/// <summary>
/// Passes a key to ResMan.GetString and returns the resulting string.
/// </summary>
public class MyClass
{
	public static string GetResourceString(string key)
	{
		return (com.garmevan.console.guiutil.ResMan.GetString(key));
	}
}
