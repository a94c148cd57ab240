/*
 * Tests CsvImportService.Import against CSV files written into a temp directory that each test
 * instance creates and deletes. The cases cover a good file with quoting, trimmed headers, an
 * unknown column and defaults; bad records reported by record number while the good ones still
 * import; a file with no Title column; and a blank or missing path.
 */
using System;
using System.IO;
using System.Linq;
using Calrator.Services;
using Xunit;

namespace ZenriDex.Tests
{
    /// <summary>Job: import listings from a CSV file (CsvImportDialog → CsvImportService.Import).</summary>
    public class CsvImportTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "ZenriDex.Tests-csv-" + Guid.NewGuid().ToString("N"));

        public CsvImportTests() => Directory.CreateDirectory(_dir);

        public void Dispose() => Directory.Delete(_dir, true);

        private string WriteCsv(params string[] lines)
        {
            var path = Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".csv");
            // Lines are joined with CRLF and the last line has no line break.
            File.WriteAllText(path, string.Join("\r\n", lines));
            return path;
        }

        [Fact]
        public void Good_file_gives_two_rows_with_parsed_values_and_defaults()
        {
            // The title has a comma and doubled quotes inside quotes, and the price is quoted
            // because of its thousands comma. A weight of 2.5 is expected as 2 lb 8 oz (0.5 × 16).
            // Picture 1 and Picture 3 are expected at sort orders 0 and 2.
            var path = WriteCsv(
                " Title ,Price,Quantity,SKU,Weight,ItemSpecifics,Picture 1,Picture 3,Colour",
                "\"Brass lamp, \"\"vintage\"\"\",\"1,234.50\",3,L-1,2.5,Color=Red|Size=M,/p/a.jpg,/p/c.jpg,red",
                "",
                "Plain book,,,,,,,,");

            var result = new CsvImportService().Import(path);

            Assert.Empty(result.Errors);
            Assert.Equal(new[] { "Colour" }, result.UnknownHeaders);
            // The blank third line must be skipped, leaving the lamp and the book.
            Assert.Equal(2, result.Rows.Count);

            var lamp = result.Rows[0];
            Assert.Equal("Brass lamp, \"vintage\"", lamp.Title);
            Assert.Equal(1234.50m, lamp.Price);
            Assert.Equal(3, lamp.Quantity);
            Assert.Equal("L-1", lamp.Sku);
            Assert.Equal(2, lamp.WeightLbs);
            Assert.Equal(8, lamp.WeightOz);
            Assert.Equal("{\"Color\":\"Red\",\"Size\":\"M\"}", lamp.ItemSpecificsJson);
            Assert.Equal(new[] { ("/p/a.jpg", 0), ("/p/c.jpg", 2) },
                lamp.Pictures.Select(p => (p.LocalPath, p.SortOrder)));

            var book = result.Rows[1];
            // The book's empty cells are expected to fall back to price 0, quantity 1,
            // FixedPriceItem, GTC, USD and no Best Offer.
            Assert.Equal(0m, book.Price);
            Assert.Equal(1, book.Quantity);
            Assert.Equal("FixedPriceItem", book.ListingType);
            Assert.Equal("GTC", book.ListingDuration);
            Assert.Equal("USD", book.Currency);
            Assert.False(book.BestOfferEnabled);
            Assert.Empty(book.Pictures);
        }

        [Fact]
        public void Bad_rows_are_reported_by_record_number_and_the_rest_still_import()
        {
            var path = WriteCsv(
                "Title,Price,Quantity,BestOffer,ShippingPolicyId",
                "First,5,1,,",
                "Bad price,abc,1,,",
                "Negative,-1,1,,",
                "Bad quantity,1,1.5,,",
                "Bad flag,1,1,maybe,",
                "Bad policy,1,1,,standard");

            var result = new CsvImportService().Import(path);

            Assert.Equal(new[] { "First" }, result.Rows.Select(r => r.Title));
            // Error keys count the header as record 1, so Bad price on the third line of the file
            // is key 3.
            Assert.Equal("Column 'Price' has invalid value 'abc'.", result.Errors[3]);
            Assert.Equal("Price cannot be negative.", result.Errors[4]);
            Assert.Equal("Column 'Quantity' has invalid integer value '1.5'.", result.Errors[5]);
            Assert.StartsWith("Column 'BestOffer' has invalid boolean value 'maybe'", result.Errors[6]);
            // The policy message names several columns, so only its start is pinned.
            Assert.StartsWith("Columns 'ShippingPolicyId, ", result.Errors[7]);
            // Only the five bad records are reported; First imports without an error.
            Assert.Equal(5, result.Errors.Count);
        }

        [Fact]
        public void File_without_a_Title_column_imports_no_rows()
        {
            var path = WriteCsv(
                "Name,Price",
                "Lamp,5",
                "Book,6");

            var result = new CsvImportService().Import(path);

            Assert.Empty(result.Rows);
            // With no Title column, each data record, 2 and 3, fails the required-title rule.
            Assert.Equal(new[] { 2, 3 }, result.Errors.Keys.OrderBy(k => k));
            Assert.All(result.Errors.Values, e => Assert.Equal("Title is required and cannot be blank.", e));
            Assert.Equal(new[] { "Name" }, result.UnknownHeaders);
        }

        [Fact]
        public void Blank_path_or_missing_file_is_refused()
        {
            var service = new CsvImportService();

            // A whitespace-only path throws ArgumentException, while a path to a file that does
            // not exist throws FileNotFoundException.
            Assert.Throws<ArgumentException>(() => service.Import(" "));
            Assert.Throws<FileNotFoundException>(() => service.Import(Path.Combine(_dir, "missing.csv")));
        }
    }
}
