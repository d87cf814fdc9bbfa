/*
 * Maps a screen cursor into game-window client coordinates, yielding null when no window rectangle
 * is given or the cursor is outside it. It also formats a one-line diagnostic from these values.
 */
namespace Elrotia.Domain.Plan;

public static class DropPoint{
public readonly record struct ScreenRect(int Left,int Top,int Width,int Height){
/// <summary>
/// Right and bottom edges are exclusive: Left 10 with Width 100 contains x from 10 through 109.
/// </summary>
public bool Contains(int x,int y){return x>=Left&&y>=Top&&x<Left+Width&&y<Top+Height;}
}
public static (int x,int y)? ViewClient(int cursorX,int cursorY,ScreenRect? view){
if(view is not ScreenRect b||!b.Contains(cursorX,cursorY))return null;
// Example: cursor (150,80) in a window at (100,50) gives client (50,30).
return(cursorX-b.Left,cursorY-b.Top);
}
public static string Describe(int argX,int argY,int cursorX,int cursorY,ScreenRect? view,(int x,int y)? client){
var basis=$"arg plan-point ({argX},{argY}) · cursor screen ({cursorX},{cursorY}) · drag offset ({cursorX-argX},{cursorY-argY})";
var window=view is ScreenRect b?$" · game window screen ({b.Left},{b.Top}) {b.Width}x{b.Height}":" · game window screen unknown (not connected)";
var mapped=client is (int cx,int cy)?$" · mapped to client ({cx},{cy})":" · mapped to client unknown (cursor outside the window)";
return basis+window+mapped;
}
}
