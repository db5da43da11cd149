/*
 * Defines a single predicate contract that reports whether any given source object is authored.
 */
namespace JurassicWar.Editor.Localization;
internal interface IAuthoredPresentationConverter { bool IsAuthored(object source); }
