/*
 * Three media kinds: Icon, Picture and Video take the default values 0, 1 and 2.
 */
namespace Prireto.Evnolia.Domain.Enumerations;

public enum MediaType
{
    Icon,
    Picture,
    Video
}
