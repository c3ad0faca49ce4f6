using System;
using System.Reflection;
using System.Runtime.Serialization;
using TalleZo;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TalleZo.Tests.Support
{
    /// <summary>
    /// Puts TalleZo's licence into a licensed state by reflection, so tests begin behind the check.
    /// No key string is made or encrypted.
    /// </summary>
    public static class TestLicence
    {
        public static void Grant()
        {
            var licence = (Licence)FormatterServices.GetUninitializedObject(typeof(Licence));
            Set(licence, "licenceKey", "test");
            Set(licence, "<LastValidDate>k__BackingField", DateTime.Today.AddDays(1));
            Set(licence, "<AvailableLicenceModules>k__BackingField", new[] { Licence.LicenceModules.All });
            SetCurrent(licence);
        }

        public static void Revoke() => SetCurrent(null);

        private static void SetCurrent(Licence licence) =>
            typeof(Licence).GetProperty("CurrentLicence", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, licence);

        private static void Set(object target, string field, object value) =>
            typeof(Licence).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
    }
}
