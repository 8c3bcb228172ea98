/*
 * The operation namespaces that Image.cs and PaletteQuantizer.cs import. The operation nodes and steps themselves live in
 * OneImage beside Image; these namespaces hold nothing yet, and are declared so the imports resolve.
 */
namespace OneImage.Ops.Composite { }

namespace OneImage.Ops.Convert { }

namespace OneImage.Ops.Crop { }

namespace OneImage.Ops.Filters { }

namespace OneImage.Ops.Resample { }

namespace OneImage.Ops.Tone { }

namespace OneImage.Ops.Transform { }

namespace OneImage.Internals { }
