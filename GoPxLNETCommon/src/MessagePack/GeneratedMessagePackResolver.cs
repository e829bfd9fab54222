/*
 * Converts seven model types to and from MessagePack maps with one key per member. A caller asks
 * the resolver for a formatter of some T. The per-T static cache then asks the lookup helper once,
 * which maps the type to a switch index and builds the matching formatter, or leaves the cache
 * null for any other type. Each formatter writes nil for a null object, or else a map header with
 * a fixed entry count followed by pre-encoded keys and their values. Reading accepts keys in any
 * order, skips unknown ones, and fetches nested members through options.Resolver, which must also
 * supply these types.
 */
#pragma warning disable 219
#pragma warning disable 168

namespace MessagePack
{
	using System;
	using MessagePack;

	/// <summary>
	/// Resolver for the model types in the lookup table; any other type gets a null formatter.
	/// </summary>
	internal class GeneratedMessagePackResolver : global::MessagePack.IFormatterResolver
	{
		/// <summary>
		/// Single shared instance; the private constructor prevents any other, and all state lives
		/// in static caches, so the instance itself holds nothing.
		/// </summary>
		public static readonly global::MessagePack.IFormatterResolver Instance = new GeneratedMessagePackResolver();

		private GeneratedMessagePackResolver()
		{
		}

		/// <summary>
		/// Returns the formatter cached for T, or null when T is not in the lookup table, which is
		/// how an IFormatterResolver reports a type it does not handle.
		/// </summary>
		public global::MessagePack.Formatters.IMessagePackFormatter<T> GetFormatter<T>()
		{
			return FormatterCache<T>.Formatter;
		}

		/// <summary>
		/// Each T closes this class separately and gets its own Formatter field; the runtime runs
		/// the static constructor once per T before first access, so the lookup and the
		/// construction happen a single time per type.
		/// </summary>
		private static class FormatterCache<T>
		{
			internal static readonly global::MessagePack.Formatters.IMessagePackFormatter<T> Formatter;

			static FormatterCache()
			{
				// Example: T = Reply gives index 2 and a new ReplyFormatter, while T = string
				// gives null.
				var formatter = GeneratedMessagePackResolverGetFormatterHelper.GetFormatter(typeof(T));
				// On null the field keeps its default null, so later requests for an unhandled
				// type stay null and never repeat the lookup.
				if (formatter != null)
				{
					// The cast holds for every mapped type because each index builds the formatter
					// for exactly the type it was looked up from.
					Formatter = (global::MessagePack.Formatters.IMessagePackFormatter<T>)formatter;
				}
			}
		}

		private static class GeneratedMessagePackResolverGetFormatterHelper
		{
			/// <summary>
			/// Type to switch index used by GetFormatter; the indices here and the cases below must
			/// stay in step.
			/// </summary>
			static readonly global::System.Collections.Generic.Dictionary<Type, int> lookup;

			static GeneratedMessagePackResolverGetFormatterHelper()
			{
				// Capacity matches the seven entries, so the table fills without resizing.
				lookup = new global::System.Collections.Generic.Dictionary<Type, int>(7)
				{
					{typeof(global::GoPxLNETCommon.Model.Args), 0 },
					{typeof(global::GoPxLNETCommon.Model.Payload), 1 },
					{typeof(global::GoPxLNETCommon.Model.Reply), 2 },
					{typeof(global::GoPxLNETCommon.Model.ReplyPayload), 3 },
					{typeof(global::GoPxLNETCommon.Model.Request), 4 },
					{typeof(global::GoPxLNETCommon.Model.RestorePayload), 5 },
					{typeof(global::GoPxLNETCommon.Model.RestoreRequest), 6 },
				};
			}

			/// <summary>
			/// Builds a fresh formatter on each call; FormatterCache keeps the one instance that is
			/// actually reused.
			/// </summary>
			internal static object GetFormatter(Type t)
			{
				int key;
				// Unmapped types return null before reaching the switch.
				if (!lookup.TryGetValue(t, out key)) return null;

				switch (key)
				{
					case 0: return new GoPxLNETCommon.Model.ArgsFormatter();
					case 1: return new GoPxLNETCommon.Model.PayloadFormatter();
					case 2: return new GoPxLNETCommon.Model.ReplyFormatter();
					case 3: return new GoPxLNETCommon.Model.ReplyPayloadFormatter();
					case 4: return new GoPxLNETCommon.Model.RequestFormatter();
					case 5: return new GoPxLNETCommon.Model.RestorePayloadFormatter();
					case 6: return new GoPxLNETCommon.Model.RestoreRequestFormatter();
					default: return null;
				}
			}
		}

		/// <summary>
		/// Nested classes named after the namespace hold the formatters; inside this resolver the
		/// name GoPxLNETCommon resolves to this nested class, which is why model types are written
		/// with global:: and the switch above reaches the formatters by the short path.
		/// </summary>
		internal class GoPxLNETCommon
		{
			internal class Model
			{
				internal sealed class ArgsFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::GoPxLNETCommon.Model.Args>
				{

					/// <summary>
					/// Writes an empty map whatever the instance holds, so no state of an Args is
					/// carried; null becomes nil.
					/// </summary>
					public void Serialize(ref MessagePackWriter writer, global::GoPxLNETCommon.Model.Args value, global::MessagePack.MessagePackSerializerOptions options)
					{
						if (value == null)
						{
							writer.WriteNil();
							return;
						}

						writer.WriteMapHeader(0);
					}

					public global::GoPxLNETCommon.Model.Args Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
					{
						if (reader.TryReadNil())
						{
							return null;
						}

						// Skips the entire value, map or otherwise, so any content is discarded
						// and a default Args is returned.
						reader.Skip();

						var ____result = new global::GoPxLNETCommon.Model.Args();

						return ____result;
					}
				}

				internal sealed class PayloadFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::GoPxLNETCommon.Model.Payload>
				{
					/// <summary>
					/// Pre-encoded key bytes for the contents member, written raw so the key is not
					/// encoded again on each call.
					/// </summary>
					private static global::System.ReadOnlySpan<byte> GetSpan_contents() { return new byte[] { 168, 99, 111, 110, 116, 101, 110, 116, 115 }; }

					public void Serialize(ref MessagePackWriter writer, global::GoPxLNETCommon.Model.Payload value, global::MessagePack.MessagePackSerializerOptions options)
					{
						if (value == null)
						{
							writer.WriteNil();
							return;
						}

						var formatterResolver = options.Resolver;
						// The entry count must equal the key/value pairs written after it; adding
						// a member means raising it too.
						writer.WriteMapHeader(1);
						writer.WriteRaw(GetSpan_contents());
						// The string array goes through the resolver's formatter, so nil and
						// element encoding follow that formatter.
						formatterResolver.GetFormatterWithVerify<global::System.String[]>().Serialize(ref writer, value.contents, options);
					}

					public global::GoPxLNETCommon.Model.Payload Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
					{
						if (reader.TryReadNil())
						{
							return null;
						}

						// Raises the reader depth and enforces the security options' depth limit
						// on nested input; the Depth-- before the return undoes it.
						options.Security.DepthStep(ref reader);
						var formatterResolver = options.Resolver;
						// The header gives the entry count; each iteration consumes exactly one
						// key and one value.
						var length = reader.ReadMapHeader();
						// Members absent from the input keep the defaults the constructor gives
						// them.
						var ____result = new global::GoPxLNETCommon.Model.Payload();

						for (int i = 0; i < length; i++)
						{
							var stringKey = global::MessagePack.Internal.CodeGenHelpers.ReadStringSpan(ref reader);
							// The length test rejects most keys cheaply and the packed key value
							// confirms a match; a key that appears twice simply overwrites the
							// earlier value.
							if (stringKey.Length == 8 && global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey) == 8319395793684295523UL)
							{
								____result.contents = formatterResolver.GetFormatterWithVerify<global::System.String[]>().Deserialize(ref reader, options);
								continue;
							}

							// An unknown key still has a value in the stream; skipping that value
							// keeps the reader aligned on the next key.
							reader.Skip();
						}

						// Undoes the DepthStep above, so sibling values are measured from the
						// right depth.
						reader.Depth--;
						return ____result;
					}
				}

				/// <summary>
				/// Same map shape as PayloadFormatter, with a single ReplyPayload member read and
				/// written through the resolver.
				/// </summary>
				internal sealed class ReplyFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::GoPxLNETCommon.Model.Reply>
				{
					private static global::System.ReadOnlySpan<byte> GetSpan_payload() { return new byte[] { 167, 112, 97, 121, 108, 111, 97, 100 }; }

					public void Serialize(ref MessagePackWriter writer, global::GoPxLNETCommon.Model.Reply value, global::MessagePack.MessagePackSerializerOptions options)
					{
						if (value == null)
						{
							writer.WriteNil();
							return;
						}

						var formatterResolver = options.Resolver;
						writer.WriteMapHeader(1);
						writer.WriteRaw(GetSpan_payload());
						// The nested ReplyPayload goes through options.Resolver, so its encoding
						// is whatever formatter that resolver returns for the type.
						formatterResolver.GetFormatterWithVerify<global::GoPxLNETCommon.Model.ReplyPayload>().Serialize(ref writer, value.payload, options);
					}

					public global::GoPxLNETCommon.Model.Reply Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
					{
						if (reader.TryReadNil())
						{
							return null;
						}

						options.Security.DepthStep(ref reader);
						var formatterResolver = options.Resolver;
						var length = reader.ReadMapHeader();
						var ____result = new global::GoPxLNETCommon.Model.Reply();

						for (int i = 0; i < length; i++)
						{
							var stringKey = global::MessagePack.Internal.CodeGenHelpers.ReadStringSpan(ref reader);
							// Only a 7-byte key equal to the payload constant is taken; any other
							// key falls through to Skip.
							if (stringKey.Length == 7 && global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey) == 28254628860223856UL)
							{
								____result.payload = formatterResolver.GetFormatterWithVerify<global::GoPxLNETCommon.Model.ReplyPayload>().Deserialize(ref reader, options);
								continue;
							}

							reader.Skip();
						}

						reader.Depth--;
						return ____result;
					}
				}

				internal sealed class ReplyPayloadFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::GoPxLNETCommon.Model.ReplyPayload>
				{
					private static global::System.ReadOnlySpan<byte> GetSpan_data() { return new byte[] { 164, 100, 97, 116, 97 }; }

					public void Serialize(ref MessagePackWriter writer, global::GoPxLNETCommon.Model.ReplyPayload value, global::MessagePack.MessagePackSerializerOptions options)
					{
						if (value == null)
						{
							writer.WriteNil();
							return;
						}

						writer.WriteMapHeader(1);
						writer.WriteRaw(GetSpan_data());
						// Writes the byte array directly as binary; a null array is written as
						// nil.
						writer.Write(value.data);
					}

					public global::GoPxLNETCommon.Model.ReplyPayload Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
					{
						if (reader.TryReadNil())
						{
							return null;
						}

						options.Security.DepthStep(ref reader);
						// No resolver is fetched here, since the only member is read and written
						// directly as bytes.
						var length = reader.ReadMapHeader();
						var ____result = new global::GoPxLNETCommon.Model.ReplyPayload();

						for (int i = 0; i < length; i++)
						{
							var stringKey = global::MessagePack.Internal.CodeGenHelpers.ReadStringSpan(ref reader);
							if (stringKey.Length == 4 && global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey) == 1635017060UL)
							{
								// ReadBytes returns a sequence over the reader's buffer, or null
								// for nil; GetArrayFromNullableSequence copies it into a new array
								// or yields null, so the result does not depend on the input
								// buffer.
								____result.data = global::MessagePack.Internal.CodeGenHelpers.GetArrayFromNullableSequence(reader.ReadBytes());
								continue;
							}

							reader.Skip();
						}

						reader.Depth--;
						return ____result;
					}
				}

				/// <summary>
				/// Handles four members; the map is written in a fixed order but can be read in any
				/// order.
				/// </summary>
				internal sealed class RequestFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::GoPxLNETCommon.Model.Request>
				{
					private static global::System.ReadOnlySpan<byte> GetSpan_args() { return new byte[] { 164, 97, 114, 103, 115 }; }
					private static global::System.ReadOnlySpan<byte> GetSpan_method() { return new byte[] { 166, 109, 101, 116, 104, 111, 100 }; }
					private static global::System.ReadOnlySpan<byte> GetSpan_path() { return new byte[] { 164, 112, 97, 116, 104 }; }
					private static global::System.ReadOnlySpan<byte> GetSpan_payload() { return new byte[] { 167, 112, 97, 121, 108, 111, 97, 100 }; }

					public void Serialize(ref MessagePackWriter writer, global::GoPxLNETCommon.Model.Request value, global::MessagePack.MessagePackSerializerOptions options)
					{
						if (value == null)
						{
							writer.WriteNil();
							return;
						}

						var formatterResolver = options.Resolver;
						// Four entries follow, in the order args, method, path, payload; the count
						// and the WriteRaw/Serialize pairs must change together.
						writer.WriteMapHeader(4);
						writer.WriteRaw(GetSpan_args());
						formatterResolver.GetFormatterWithVerify<global::GoPxLNETCommon.Model.Args>().Serialize(ref writer, value.args, options);
						writer.WriteRaw(GetSpan_method());
						// Strings go through the resolver's string formatter, which writes nil for
						// a null method or path.
						formatterResolver.GetFormatterWithVerify<global::System.String>().Serialize(ref writer, value.method, options);
						writer.WriteRaw(GetSpan_path());
						formatterResolver.GetFormatterWithVerify<global::System.String>().Serialize(ref writer, value.path, options);
						writer.WriteRaw(GetSpan_payload());
						formatterResolver.GetFormatterWithVerify<global::GoPxLNETCommon.Model.Payload>().Serialize(ref writer, value.payload, options);
					}

					public global::GoPxLNETCommon.Model.Request Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
					{
						if (reader.TryReadNil())
						{
							return null;
						}

						options.Security.DepthStep(ref reader);
						var formatterResolver = options.Resolver;
						var length = reader.ReadMapHeader();
						var ____result = new global::GoPxLNETCommon.Model.Request();

						for (int i = 0; i < length; i++)
						{
							var stringKey = global::MessagePack.Internal.CodeGenHelpers.ReadStringSpan(ref reader);
							// Dispatches first on key length, then on the packed key; two keys
							// share length 4, so that case needs an inner switch.
							switch (stringKey.Length)
							{
								case 4:
									switch (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey))
									{
										case 1936159329UL:
											____result.args = formatterResolver.GetFormatterWithVerify<global::GoPxLNETCommon.Model.Args>().Deserialize(ref reader, options);
											continue;
										case 1752457584UL:
											____result.path = formatterResolver.GetFormatterWithVerify<global::System.String>().Deserialize(ref reader, options);
											continue;
									}
									// A 4-byte key that matches neither constant leaves the switch
									// and is skipped below.
									break;

								case 6:
									if (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey) == 110429656606061UL)
									{
										____result.method = formatterResolver.GetFormatterWithVerify<global::System.String>().Deserialize(ref reader, options);
										continue;
									}
									break;

								case 7:
									if (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey) == 28254628860223856UL)
									{
										____result.payload = formatterResolver.GetFormatterWithVerify<global::GoPxLNETCommon.Model.Payload>().Deserialize(ref reader, options);
										continue;
									}
									break;
							}

							// Reached by break for unmatched keys of a known length and by falling
							// out of the switch for any other length; matched keys continue the
							// loop and never get here.
							reader.Skip();
						}

						reader.Depth--;
						return ____result;
					}
				}

				internal sealed class RestorePayloadFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::GoPxLNETCommon.Model.RestorePayload>
				{
					private static global::System.ReadOnlySpan<byte> GetSpan_contents() { return new byte[] { 168, 99, 111, 110, 116, 101, 110, 116, 115 }; }
					private static global::System.ReadOnlySpan<byte> GetSpan_data() { return new byte[] { 164, 100, 97, 116, 97 }; }

					public void Serialize(ref MessagePackWriter writer, global::GoPxLNETCommon.Model.RestorePayload value, global::MessagePack.MessagePackSerializerOptions options)
					{
						if (value == null)
						{
							writer.WriteNil();
							return;
						}

						var formatterResolver = options.Resolver;
						// Two entries follow, contents then data, each preceded by its pre-encoded
						// key.
						writer.WriteMapHeader(2);
						writer.WriteRaw(GetSpan_contents());
						formatterResolver.GetFormatterWithVerify<global::System.String[]>().Serialize(ref writer, value.contents, options);
						writer.WriteRaw(GetSpan_data());
						writer.Write(value.data);
					}

					public global::GoPxLNETCommon.Model.RestorePayload Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
					{
						if (reader.TryReadNil())
						{
							return null;
						}

						options.Security.DepthStep(ref reader);
						var formatterResolver = options.Resolver;
						var length = reader.ReadMapHeader();
						var ____result = new global::GoPxLNETCommon.Model.RestorePayload();

						for (int i = 0; i < length; i++)
						{
							var stringKey = global::MessagePack.Internal.CodeGenHelpers.ReadStringSpan(ref reader);
							// Only keys of length 8 and 4 are accepted; each length selects
							// exactly one case, so the order of the cases does not matter.
							switch (stringKey.Length)
							{
								case 8:
									if (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey) == 8319395793684295523UL)
									{
										____result.contents = formatterResolver.GetFormatterWithVerify<global::System.String[]>().Deserialize(ref reader, options);
										continue;
									}
									break;

								case 4:
									if (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey) == 1635017060UL)
									{
										// Same copy as in ReplyPayloadFormatter: the bytes are
										// copied out of the reader's buffer, and nil stays null.
										____result.data = global::MessagePack.Internal.CodeGenHelpers.GetArrayFromNullableSequence(reader.ReadBytes());
										continue;
									}
									break;
							}

							reader.Skip();
						}

						reader.Depth--;
						return ____result;
					}
				}

				/// <summary>
				/// Same key set and layout as RequestFormatter, except that the payload member is a
				/// RestorePayload instead of a Payload, so the two must stay in step apart from
				/// that type.
				/// </summary>
				internal sealed class RestoreRequestFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::GoPxLNETCommon.Model.RestoreRequest>
				{
					private static global::System.ReadOnlySpan<byte> GetSpan_args() { return new byte[] { 164, 97, 114, 103, 115 }; }
					private static global::System.ReadOnlySpan<byte> GetSpan_method() { return new byte[] { 166, 109, 101, 116, 104, 111, 100 }; }
					private static global::System.ReadOnlySpan<byte> GetSpan_path() { return new byte[] { 164, 112, 97, 116, 104 }; }
					private static global::System.ReadOnlySpan<byte> GetSpan_payload() { return new byte[] { 167, 112, 97, 121, 108, 111, 97, 100 }; }

					public void Serialize(ref MessagePackWriter writer, global::GoPxLNETCommon.Model.RestoreRequest value, global::MessagePack.MessagePackSerializerOptions options)
					{
						if (value == null)
						{
							writer.WriteNil();
							return;
						}

						var formatterResolver = options.Resolver;
						writer.WriteMapHeader(4);
						writer.WriteRaw(GetSpan_args());
						formatterResolver.GetFormatterWithVerify<global::GoPxLNETCommon.Model.Args>().Serialize(ref writer, value.args, options);
						writer.WriteRaw(GetSpan_method());
						formatterResolver.GetFormatterWithVerify<global::System.String>().Serialize(ref writer, value.method, options);
						writer.WriteRaw(GetSpan_path());
						formatterResolver.GetFormatterWithVerify<global::System.String>().Serialize(ref writer, value.path, options);
						writer.WriteRaw(GetSpan_payload());
						// The payload is serialized as a RestorePayload, which carries data bytes
						// as well as the contents array.
						formatterResolver.GetFormatterWithVerify<global::GoPxLNETCommon.Model.RestorePayload>().Serialize(ref writer, value.payload, options);
					}

					public global::GoPxLNETCommon.Model.RestoreRequest Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
					{
						if (reader.TryReadNil())
						{
							return null;
						}

						options.Security.DepthStep(ref reader);
						var formatterResolver = options.Resolver;
						var length = reader.ReadMapHeader();
						var ____result = new global::GoPxLNETCommon.Model.RestoreRequest();

						for (int i = 0; i < length; i++)
						{
							var stringKey = global::MessagePack.Internal.CodeGenHelpers.ReadStringSpan(ref reader);
							switch (stringKey.Length)
							{
								case 4:
									switch (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey))
									{
										case 1936159329UL:
											____result.args = formatterResolver.GetFormatterWithVerify<global::GoPxLNETCommon.Model.Args>().Deserialize(ref reader, options);
											continue;
										case 1752457584UL:
											____result.path = formatterResolver.GetFormatterWithVerify<global::System.String>().Deserialize(ref reader, options);
											continue;
									}
									break;

								case 6:
									if (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey) == 110429656606061UL)
									{
										____result.method = formatterResolver.GetFormatterWithVerify<global::System.String>().Deserialize(ref reader, options);
										continue;
									}
									break;

								case 7:
									if (global::MessagePack.Internal.AutomataKeyGen.GetKey(ref stringKey) == 28254628860223856UL)
									{
										// Here the 7-byte key yields a RestorePayload, where
										// RequestFormatter yields a Payload.
										____result.payload = formatterResolver.GetFormatterWithVerify<global::GoPxLNETCommon.Model.RestorePayload>().Deserialize(ref reader, options);
										continue;
									}
									break;
							}

							reader.Skip();
						}

						reader.Depth--;
						return ____result;
					}
				}
			}
		}
	}
}
