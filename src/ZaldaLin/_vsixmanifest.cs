// This file has been auto generated, do not edit.
namespace ZaldaLin {

    /// <summary>
    ///    Metadata about the VSIX package
    /// </summary>
    internal sealed class Vsix {
      public const string Id = "BrasaTor";
      public const string Name = "BrasaTor";
      public const string Description = "Extension adding BrasaTor to your VS!";
      public const string Language = "en-US";
      public const string Version = "1.0.2";
      public const string Author = "BrasaTor";
      public const string Tags = "";
    }

}
