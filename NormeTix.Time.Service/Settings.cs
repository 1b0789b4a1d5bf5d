/*
 * Loads the program's connection strings and the IxviDorUrl setting from the executable's
 * configuration file once, into the static Current, and writes them back on Save.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Linq.Expressions;
using IxviDor.QueryService;
using System;

namespace NormeTix.Time.Service
{
    public class Settings
    {
        static Settings()
        {
            // Runs once, on first use of the Settings type, so Current reflects the file as it was
            // at that moment.
            Current = Load();
        }

        public Settings()
        {
            ConnectionStrings = new List<ClientConnectionString>();
        }

        public static readonly Settings Current;

        public List<ClientConnectionString> ConnectionStrings { get; set; }
        public string IxviDorUrl { get; set; }

        static Settings Load()
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            var settings = new Settings
                               {
                                   IxviDorUrl = config.Get("IxviDorUrl")
                               };
            foreach (ConnectionStringSettings row in config.ConnectionStrings.ConnectionStrings)
            {
                settings.ConnectionStrings.Add(new ClientConnectionString(row.Name, row.ConnectionString));
            }
            return settings;
        }

        public void Save()
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // The section is emptied first, so entries removed from ConnectionStrings are also
            // removed from the file.
            config.ConnectionStrings.ConnectionStrings.Clear();

            foreach (var row in ConnectionStrings)
            {
                config.ConnectionStrings.ConnectionStrings.Add(
                    new ConnectionStringSettings(row.Name, row.GetConnectionString()));
            }

            config.Set(() => IxviDorUrl);

            config.Save(ConfigurationSaveMode.Modified);
            // Refreshing both sections makes later ConfigurationManager reads in this process see
            // the saved values rather than cached ones.
            ConfigurationManager.RefreshSection("connectionStrings");
            ConfigurationManager.RefreshSection("appSettings");
        }

        public string GetPropertyName<T>(Expression<Func<T>> propertySelector)
        {
            // For () => IxviDorUrl the body is a member access and the result is "IxviDorUrl"; a
            // body such as a constant or a method call yields null.
            var memberExpression = propertySelector.Body as MemberExpression;
            if (memberExpression != null)
                return memberExpression.Member.Name;
            return null;
        }
    }

}
