/*
 * Defines the three choices a download offer can end with.
 */
namespace SelroRex.App;

public enum OfferChoice { Start, KeepInBrowser, Cancel }
