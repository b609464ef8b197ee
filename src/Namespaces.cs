// Namespaces that files import with `using` but take nothing from yet; declared so the
// directives resolve.
namespace BetterTweaks.Cosmetics { }
namespace BetterTweaks.I18n { }
namespace BetterTweaks.UI { }
