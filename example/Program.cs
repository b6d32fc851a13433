// The host's part: loads the mod from this folder as Reloaded-II does, lets the stand-in game become
// ready, then runs the game script calls read from standard input, one a line:
//   name arg ...        numbers, bp_... names as script ids, other words or "quoted text" as strings
//   global NAME VALUE   sets a global of the game
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using RNSReloaded.Interfaces.Structs;
using Stubs;

var game = new Game();
var loader = new Loader(Path.Combine(AppContext.BaseDirectory, "Reloaded-II"), game);
loader.LoadMod(AppContext.BaseDirectory);
game.BecomeReady();
// The mod asks the console for UTF-16, which only a Windows console shows as text.
Console.OutputEncoding = new UTF8Encoding(false);

RValue Parse(Match token)
{
    if (token.Groups[1].Success) return new RValue(token.Groups[1].Value);
    if (double.TryParse(token.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)) return number;
    return token.Value.StartsWith("bp_") ? game.ScriptFindId(token.Value) : new RValue(token.Value);
}

string line;
while ((line = Console.ReadLine()) != null)
{
    var tokens = Regex.Matches(line, "\"([^\"]*)\"|\\S+").ToArray();
    if (tokens.Length == 0 || tokens[0].Value.StartsWith('#')) continue;
    Console.WriteLine("> " + line);
    if (tokens[0].Value == "global")
    {
        unsafe { Console.WriteLine($"{tokens[1].Value} = {*game.SetGlobal(tokens[1].Value, Parse(tokens[2]))}"); }
        continue;
    }
    unsafe { game.ExecuteScript(tokens[0].Value, game.Enemy, game.Enemy, tokens.Skip(1).Select(Parse).ToArray()); }
}
