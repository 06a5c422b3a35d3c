/*
 * Checks, without a broker, how message bodies are read and transformed: custom fields pull values
 * out of a body by JSONPath, XPath or regular expression, BodyTextDecoder turns bytes into text,
 * and BodyCompressor compresses a body for sending and decompresses a received one. Each test
 * builds BodyMessage objects directly and passes them to the field, decoder or compressor it
 * checks.
 */
using System.Text;
using Evbevik.Common;
using Evbevik.GUI.Shared.CustomFields;
using Evbevik.GUI.Shared.MessageViews;
using Evbevik.GUI.Shared.MessageViews.Compression;
using Evbevik.GUI.Shared.Settings;
using MessageProxyLib.MQ;
using Xunit;

namespace MQExplorer.Tests.Core
{
	public class MessageBodyRulesTests
	{
		[Fact]
		public void CustomFieldsReadTheBody()
		{
			var json = new BodyMessage("{\"order\":{\"id\":42,\"lines\":[{\"sku\":\"A-1\"}]}}");
			// A field may hold several paths, one per line. A path that matches nothing falls
			// through to the next, so $.order.id gives 42, converted to int.
			Assert.Equal(42, new CustomJSONField("$.missing\n$.order.id", "Id", typeof(int), FieldSourceType.Body).GetValue(json));
			// A body that isn't JSON gives null rather than an exception.
			Assert.Null(new CustomJSONField("$.order.id", "Id", typeof(int), FieldSourceType.Body).GetValue(new BodyMessage("not json")));

			var xml = new BodyMessage("<?xml version=\"1.0\"?><order xmlns=\"urn:o\" xmlns:c=\"urn:c\"><c:customer>Ann</c:customer><total>9.5</total></order>");
			// Prefixes declared in the document, such as c, can be used in the XPath.
			Assert.Equal("Ann", new CustomXPathField("//c:customer", "Customer", typeof(string), FieldSourceType.Body).GetValue(xml));
			// The default namespace urn:o is reached through the _default prefix, with or without
			// a leading slash.
			Assert.Equal("9.5", new CustomXPathField("/_default:order/_default:total", "Total", typeof(string), FieldSourceType.Body).GetValue(xml));
			Assert.Equal("9.5", new CustomXPathField("_default:order/_default:total", "Total", typeof(string), FieldSourceType.Body).GetValue(xml));
			// A non-node result comes back as a number: order, customer and total make 3 elements.
			Assert.Equal(3.0, new CustomXPathField("count(//*)", "Count", typeof(double), FieldSourceType.Body).GetValue(xml));

			var text = new BodyMessage("status=shipped; code=7");
			// With a capture group the first group is returned; without one, the whole match is
			// returned.
			Assert.Equal("shipped", new CustomRegexField("status=(\\w+)", "Status", typeof(string), FieldSourceType.Body).GetValue(text));
			Assert.Equal("code=7", new CustomRegexField("code=\\d", "Code", typeof(string), FieldSourceType.Body).GetValue(text));
		}

		[Fact]
		public void AutomaticDecodingFollowsTheByteOrderMark()
		{
			// The UTF-16 little-endian byte order mark is 2 bytes, and "hi" adds 4, so withBom
			// holds 6 bytes. TrimStart lets the check pass whether or not the decoder keeps the
			// mark.
			byte[] utf16 = Encoding.Unicode.GetPreamble();
			byte[] withBom = new byte[utf16.Length + 4];
			utf16.CopyTo(withBom, 0);
			Encoding.Unicode.GetBytes("hi").CopyTo(withBom, utf16.Length);
			Assert.Equal("hi", BodyTextDecoder.Decode(null, withBom, BodyTextEncoding.AUTO, null).TrimStart('\uFEFF'));
			// Without a mark, AUTO still gets the same text back from both UTF-16 and UTF-8 bytes.
			Assert.Equal("hé", BodyTextDecoder.Decode(null, Encoding.Unicode.GetBytes("hé"), BodyTextEncoding.AUTO, null));
			Assert.Equal("hé", BodyTextDecoder.Decode(null, Encoding.UTF8.GetBytes("hé"), BodyTextEncoding.AUTO, null));
			// Null bytes decode to an empty string.
			Assert.Equal("", BodyTextDecoder.Decode(null, null, BodyTextEncoding.UTF8, null));
		}
	
		[Theory]
		[InlineData(CompressionType.GZIP)]
		[InlineData(CompressionType.DEFLATE)]
		[InlineData(CompressionType.ZIP)]
		public void CompressedBodiesRoundTrip(CompressionType compression)
		{
			// A run of the program first, so the user settings that CreateDefaultFromUserSettings
			// reads are in place.
			Assert.Equal(0, Cli.Run("machines").Code);
			var view = QueueViewSettings.CreateDefaultFromUserSettings(QueueType.AMQQueue, "compressed");
			view.BodyCompression = compression;
			var sent = new BodyMessage("hello hello hello");
			// BeforeSending replaces the body with compressed bytes, and wire keeps them.
			// AfterSending puts the plain body back on the sent message, and NotEqual confirms the
			// two differ.
			BodyCompressor.BeforeSending(sent, view);
			byte[] wire = sent.MessageBody;
			BodyCompressor.AfterSending(sent, view);
			Assert.Equal("hello hello hello", Encoding.UTF8.GetString(sent.MessageBody));
			Assert.NotEqual(sent.MessageBody, wire);

			var received = new BodyMessage(wire);
			BodyCompressor.Decompress(received, compression);
			Assert.Equal("hello hello hello", Encoding.UTF8.GetString(received.MessageBody));
			// Decompress keeps the bytes as received in CompressionInfo.OriginalBody.
			Assert.Equal(wire, received.CompressionInfo.OriginalBody);

			var plain = new BodyMessage("not compressed");
			BodyCompressor.Decompress(plain, compression);
			// A body not in the expected format is flagged DecompressionFailed and left unchanged.
			Assert.True(plain.CompressionInfo.DecompressionFailed);
			Assert.Equal("not compressed", Encoding.UTF8.GetString(plain.MessageBody));
		}
	}
}
