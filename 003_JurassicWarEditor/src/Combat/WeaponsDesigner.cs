/*
 * Declares two combat enumerations, one for armor classes and one for attack types.
 */
namespace JurassicWar.Editor.Combat;
public enum ArmorClass { Light, Medium, Heavy, Structure }
public enum AttackType { Auto, Standard, Mode18, Mode20, Mode28, Mode30, Wave }
