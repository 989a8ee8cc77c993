/*
 * What MainWindowViewModel does below its windows: SaveData, the store half of the export, writes
 * the rows through WELNEVIOApi to the PostgreSQL table of src/data.sql at App.config's connection
 * string, and Closing keeps the request times of the last 24 hours. The view model is made without
 * its constructor, whose error path opens a message box that needs WPF.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using GoogleParser.Models;
using GoogleParser.ViewModels;
using Npgsql;
using Xunit;

namespace GoogleParser.Tests
{
    public class MainWindowViewModelTests
    {
        [Fact]
        public async Task SaveDataStoresEachRowWithTheDateAndTheMachineId()
        {
            var viewModel = (MainWindowViewModel)FormatterServices.GetUninitializedObject(typeof(MainWindowViewModel));
            viewModel.Mac = Guid.NewGuid().ToString("N");

            await viewModel.SaveData(new[]
            {
                new GPage { Id = "a", BusinessName = "The Coffee Bean", Group = "cafe, food", Latitude = 51.5, Opening = new[] { "Monday" } },
                new GPage { Id = "b" }
            });

            var rows = new List<(string, string, string, string, bool)>();
            using (var connection = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["connectionString"].ConnectionString))
            {
                connection.Open();
                var command = new NpgsqlCommand("SELECT \"Id\", \"BusinessName\", \"Group\", \"Latitude\", \"Date\" IS NOT NULL FROM data WHERE \"MacAddress\" = @mac ORDER BY \"Id\"", connection);
                command.Parameters.AddWithValue("mac", viewModel.Mac);
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        rows.Add((reader.GetString(0), reader[1] as string, reader[2] as string, reader[3] as string, reader.GetBoolean(4)));
            }

            Assert.Equal(new[] { ("a", "The Coffee Bean", "cafe, food", "51.5", true), ("b", null, null, null, true) }, rows);
        }

        [Fact]
        public void ClosingSavesOnlyTheRequestTimesOfTheLast24Hours()
        {
            var viewModel = (MainWindowViewModel)FormatterServices.GetUninitializedObject(typeof(MainWindowViewModel));
            var recent = DateTime.Now.AddHours(-23);
            viewModel.LastDayRequestsTimes = new List<DateTime> { DateTime.Now.AddHours(-25), recent };

            viewModel.Closing();

            Assert.Equal(new[] { recent }, Properties.Settings.Default.LastDayRequests);
        }
    }
}
