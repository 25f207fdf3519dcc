/*
 * Contact file formats, each with a fixed explicit numeric value.
 */
namespace Calrivik.Cps.Contacts;

public enum ContactFormat { Calrivik = 0, OpenGd77 = 1, AnyTone = 2, Tyt = 3, RadioId = 4, DigitalList = 5, Motorola = 6, Radioddity = 7, Fototec = 8 }
