// Stand-in for the ImageButton control (ImageButton.Controls), compiled into the program: a plain button
// that shows its content; no image is drawn.
namespace ImageButton.Controls
{
    public class ImageButton : System.Windows.Controls.Button { }
}
