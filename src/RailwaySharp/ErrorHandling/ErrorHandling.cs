/*
 * Models an operation's outcome as either an Ok, which carries a success value plus messages, or a
 * Bad, which carries only messages. The ResultType tag tells callers which subclass to cast to.
 * The static Result class builds both kinds, and Result.Try turns a thrown exception into a Bad
 * that holds it. ToString relies on the tag matching the concrete subclass, which holds because
 * each subclass's constructor passes its own tag.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace RailwaySharp.ErrorHandling
{
	enum ResultType
	{
		Ok,
		Bad
	}

	abstract class Result<TSuccess, TMessage>
	{
		readonly ResultType tag;

		protected Result(ResultType tag)
		{
			this.tag = tag;
		}

		public ResultType Tag
		{
			get { return tag; }
		}

		/// <summary>
		/// Casts by tag, and any tag other than Ok is treated as Bad. Messages are joined one per
		/// line, so an Ok with no messages prints as "OK: value - ".
		/// </summary>
		public override string ToString()
		{
			switch (Tag)
			{
				case ResultType.Ok:
					var ok = (Ok<TSuccess, TMessage>)this;
					return string.Format(
						"OK: {0} - {1}",
						ok.Success,
						string.Join(
							Environment.NewLine,
							ok.Messages.Select(v => v.ToString())));
				default:
					var bad = (Bad<TSuccess, TMessage>)this;
					return string.Format(
						"Error: {0}",
						string.Join(
							Environment.NewLine,
							bad.Messages.Select(v => v.ToString())));
			}
		}
	}

	sealed class Ok<TSuccess, TMessage> : Result<TSuccess, TMessage>
	{
		readonly Tuple<TSuccess, IEnumerable<TMessage>> value;

		public Ok(TSuccess success, IEnumerable<TMessage> messages)
			: base(ResultType.Ok)
		{
			// The message sequence is stored as passed in, so a lazy sequence is enumerated again
			// on each read of Messages.
			value = Tuple.Create(success, messages);
		}

		public TSuccess Success
		{
			get { return value.Item1; }
		}

		public IEnumerable<TMessage> Messages
		{
			get { return value.Item2; }
		}
	}

	sealed class Bad<TSuccess, TMessage> : Result<TSuccess, TMessage>
	{
		readonly IEnumerable<TMessage> messages;

		public Bad(IEnumerable<TMessage> messages)
			: base(ResultType.Bad)
		{
			this.messages = messages;
		}

		public IEnumerable<TMessage> Messages
		{
			get { return messages; }
		}
	}

	static class Result
	{
		public static Result<TSuccess, TMessage> FailWith<TSuccess, TMessage>(
			IEnumerable<TMessage> messages)
		{
			return new Bad<TSuccess, TMessage>(messages);
		}

		public static Result<TSuccess, TMessage> FailWith<TSuccess, TMessage>(
			TMessage message)
		{
			return new Bad<TSuccess, TMessage>(new[] { message });
		}

		public static Result<TSuccess, TMessage> Succeed<TSuccess, TMessage>(
			TSuccess value)
		{
			return new Ok<TSuccess, TMessage>(value, Enumerable.Empty<TMessage>());
		}

		public static Result<TSuccess, TMessage> Succeed<TSuccess, TMessage>(
			TSuccess value,
			TMessage message)
		{
			return new Ok<TSuccess, TMessage>(value, new[] { message });
		}

		public static Result<TSuccess, TMessage> Succeed<TSuccess, TMessage>(
			TSuccess value,
			IEnumerable<TMessage> messages)
		{
			return new Ok<TSuccess, TMessage>(value, messages);
		}

		/// <summary>
		/// Runs func once. Its return value becomes an Ok with no messages, and any exception it
		/// throws becomes a Bad whose single message is that exception.
		/// </summary>
		public static Result<TSuccess, Exception> Try<TSuccess>(
			Func<TSuccess> func)
		{
			try
			{
				return new Ok<TSuccess, Exception>(func(), Enumerable.Empty<Exception>());
			}
			catch (Exception ex)
			{
				return new Bad<TSuccess, Exception>(new[] { ex });
			}
		}
	}
}
