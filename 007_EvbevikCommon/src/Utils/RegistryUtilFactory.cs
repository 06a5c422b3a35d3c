/*
 * Shared registry access point; Instance is a NullRegistryUtil until reassigned.
 */
namespace Evbevik.Common.Utils
{
  public class RegistryUtilFactory
  {
    public const string UseRoamingProfileKey = "UseRoamingProfile";
   
    public static IRegistryUtil Instance = new NullRegistryUtil();
  }
}
