// Loads IN, resizes it to WIDTH when given, and saves it to OUT; OUT's extension picks the format.
using OneImage;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: OneImage.Example IN OUT [WIDTH]");
    return 1;
}

var image = Image.Load(args[0]);
if (args.Length > 2)
    image = image.Resize(width: int.Parse(args[2]));
image.Save(args[1]);
return 0;
