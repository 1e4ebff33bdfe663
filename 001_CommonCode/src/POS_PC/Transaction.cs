/*
 * Builds one tagged request record from a public operation's arguments, checks them as it goes,
 * and sends the record to the POS terminal only when every check has passed. Each public operation
 * chains Request helpers, which collect fields and keep the first input error. Exchange then
 * checks the connection settings, frames the fields with length and CRC, sends them over a serial
 * port or TCP, and parses the reply into a Result. Any error from input, settings, framing,
 * transport or reply becomes Result.ReturnCode, and then only PcID is filled besides it. Each call
 * opens and closes its own port or socket.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace CommonCode.POS_PC
{
	/// <summary>
	/// The conversation with the POS terminal: one request record out, one reply record back, over a
	/// serial port ("SERIAL") or a TCP socket ("TCP/IP").
	///
	/// Record: LLLL, the byte count of the fields in 4 ASCII digits; the fields; CCCC, the CRC-16/CCITT
	/// (polynomial 0x1021, start 0xFFFF) of the fields in 4 upper-case hex digits.
	/// Field: TT, a 2-digit tag; LLL, the value's byte count in 3 digits; the value in UTF-8.
	/// Request tags: 01 process code, 02 PcID, 03 amount, 04 payer ID, 05 bill ID, 06 pay ID,
	/// 07 account ID, 08 merchant message (the terminal shows it), 09 merchant additional data,
	/// 10 card type, 11 QR code, 12 total amount, 13 print detail (1: print each entry), 14 one
	/// multi-payment entry, whose value holds that entry's fields 07, 03 and 04.
	/// Reply tags: 01 the request's process code, 20 return code (a Result.return_codes number),
	/// 21 reason code, 22 serial, 23 trace number, 24 terminal number, 25 date, 26 time, 27 PAN,
	/// 28 account number, 12 total amount, 29 discount amount, 30 esf record charge, 31 request ID.
	/// Process codes: 01 sale, 02 bill payment, 03 payment, 04 multi-payment, 05 reseller charge,
	/// 06 citizen charge, 07 print QR code.
	/// </summary>
	public class Transaction
	{
		/// <summary>
		/// Settings for one transport. CheckConnection looks only at the fields that
		/// CommunicationType selects, plus the shared timeout.
		/// </summary>
		public class Connection
		{
			/// <summary>
			/// Compared exactly, case included, with "SERIAL" and "TCP/IP". Any other value is
			/// refused before anything is sent.
			/// </summary>
			public string CommunicationType;
			public string PC_PORT_Name;
			public int PC_PORT_BaudRate;
			/// <summary>
			/// In milliseconds, and used by both transports: the serial read and write timeouts,
			/// the TCP connect wait, and the socket read and write timeouts. It must be above zero.
			/// </summary>
			public int PC_PORT_ReadTimeout;
			/// <summary>
			/// Read only when CommunicationType is "TCP/IP". POS_PORTtcp must then lie in 1..65535.
			/// </summary>
			public string POS_IP;
			public int POS_PORTtcp;
		}

		/// <summary>A struct: an unused slot of a request list has all three fields null.</summary>
		public struct MultiPaymentReqDataSet
		{
			/// <summary>
			/// AccountID and Amount are required non-zero numbers of at most 30 and 12 digits.
			/// PayerID may be null or empty.
			/// </summary>
			public string AccountID;
			public string Amount;
			public string PayerID;
		}

		/// <summary>
		/// Two-digit tags, written in ASCII ahead of each value. TOTAL_AMOUNT is the one tag used
		/// in both requests and replies.
		/// </summary>
		const string PROCESS_CODE = "01", PC_ID = "02", AMOUNT = "03", PAYER_ID = "04", BILL_ID = "05",
			PAY_ID = "06", ACCOUNT_ID = "07", MERCHANT_MSG = "08", MERCHANT_DATA = "09", CARD_TYPE = "10",
			QR_CODE = "11", TOTAL_AMOUNT = "12", PRINT_DETAIL = "13", ENTRY = "14", RETURN_CODE = "20",
			REASON_CODE = "21", SERIAL = "22", TRACE = "23", TERMINAL = "24", DATE = "25", TIME = "26",
			PAN = "27", ACCOUNT_NO = "28", DISCOUNT = "29", ESF_CHARGE = "30", REQ_ID = "31";

		/// <summary>
		/// Digit limits that IsNumber enforces: amounts up to 12 digits, payer and account IDs up
		/// to 30, bill and pay IDs up to 18. The merchant limits count characters.
		/// </summary>
		const int MaxAmountDigits = 12, MaxIdDigits = 30, MaxBillDigits = 18;
		const int MaxMerchantMsg = 200, MaxMerchantData = 500;

		private readonly Connection _Connection;
		private readonly SimpleLogger _Logger = new SimpleLogger(true);

		public Transaction(Connection connection)
		{
			_Connection = connection;
		}

		/// <summary>
		/// Amount is required and PayerId is optional. A bad value or an over-long merchant field
		/// returns its code without the terminal being contacted.
		/// </summary>
		public Result Debits_Goods_And_Service(string PcID, string Amount, string PayerId, string MerchantMsg, string MerchantadditionalData)
		{
			return Exchange(new Request("01", PcID)
				.AmountAndPayer(Amount, PayerId)
				.Merchant(MerchantMsg, MerchantadditionalData));
		}

		/// <summary>
		/// The bill ID and pay ID are both required, digits only, non-zero and at most 18 digits.
		/// No amount is sent.
		/// </summary>
		public Result Bill_Payment_Service(string PcID, string BillID, string PayID, string MerchantMsg, string MerchantadditionalData)
		{
			return Exchange(new Request("02", PcID)
				.Number(BILL_ID, BillID, true, MaxBillDigits, Result.return_codes.ERR_PC_INVALID_INPUT_BILLID)
				.Number(PAY_ID, PayID, true, MaxBillDigits, Result.return_codes.ERR_PC_INVALID_INPUT_PAYID)
				.Merchant(MerchantMsg, MerchantadditionalData));
		}

		/// <summary>
		/// Unlike the sale, AccountID is required here. The merchant arguments come in the opposite
		/// order to the sale's, with the data before the message.
		/// </summary>
		public Result Payment(string PcID, string Amount, string PayerID, string AccountID, string MerchantadditionalData, string MerchantMsg)
		{
			return Exchange(new Request("03", PcID)
				.AmountAndPayer(Amount, PayerID)
				.Number(ACCOUNT_ID, AccountID, true, MaxIdDigits, Result.return_codes.ERR_PC_INVALID_INPUT_ACCOUNTID)
				.Merchant(MerchantMsg, MerchantadditionalData));
		}

		/// <summary>
		/// Each non-empty entry is checked and nested as one tag-14 field whose value is that
		/// entry's own encoded fields 07, 03 and 04. Account "111", amount "1000" and no payer give
		/// "07003111030041000" + "04000", which is 22 bytes, so the outer field starts "14022". The
		/// entry amounts must add up exactly to TotalAmount.
		/// </summary>
		public Result MultiPayment(string PcID, string TotalAmount, MultiPaymentReqDataSet[] RequestList, byte PrintDetail, string MerchantadditionalData, string MerchantMsg)
		{
			Request request = new Request("04", PcID)
				.Number(TOTAL_AMOUNT, TotalAmount, true, MaxAmountDigits, Result.return_codes.ERR_PC_INVALID_AMOUNT)
				.Add(PRINT_DETAIL, PrintDetail.ToString());
			long sum = 0;
			int entries = 0;
			// A null list counts as empty and then fails the entries == 0 check.
			foreach (MultiPaymentReqDataSet entry in RequestList ?? new MultiPaymentReqDataSet[0])
			{
				// A default slot, with all three fields null, is skipped and not counted. An entry
				// with only some fields set is counted and checked.
				if (entry.AccountID == null && entry.Amount == null && entry.PayerID == null)
					continue;
				entries++;
				if (!IsNumber(entry.AccountID, true, MaxIdDigits) || !IsNumber(entry.Amount, true, MaxAmountDigits) || !IsNumber(entry.PayerID, false, MaxIdDigits))
				{
					// Later entries are still looked at, but Fail keeps the first code.
					request.Fail(Result.return_codes.ERR_PC_INVALID_INPUT_MULTI_PAYMENT_REQUEST_LIST);
					continue;
				}
				// The parse cannot fail, because the entry passed IsNumber with at most 12 digits,
				// and that fits in a long.
				sum += long.Parse(entry.Amount);
				// Request(null, null) adds no process code or PcID, so it serves only as a field
				// list. Its bytes are turned back into a UTF-8 string so that Fields can encode
				// them again under tag 14.
				request.Add(ENTRY, Encoding.UTF8.GetString(Fields(new Request(null, null)
					.Add(ACCOUNT_ID, entry.AccountID).Add(AMOUNT, entry.Amount).Add(PAYER_ID, entry.PayerID ?? "").Fields)));
			}
			if (entries == 0)
				request.Fail(Result.return_codes.ERR_PC_INVALID_INPUT_MULTI_PAYMENT_REQUEST_LIST);
			// TotalAmount is parsed only when no error is set, which means it has already passed
			// IsNumber as a required amount. Entries 1000 and 2500 pass against 3500 and fail with
			// the amount code against 3400.
			if (request.Error == 0 && sum != long.Parse(TotalAmount))
				request.Fail(Result.return_codes.ERR_PC_INVALID_INPUT_MULTI_PAYMENT_AMOUNT);
			// The merchant fields are added after all entries, so they follow the tag-14 fields in
			// the record.
			return Exchange(request.Merchant(MerchantMsg, MerchantadditionalData));
		}

		/// <summary>
		/// CardType is sent as given, with no check. AccountID is optional here, unlike in Payment.
		/// </summary>
		public Result RalnotiaResellerCharge(string PcID, string CardType, string Amount, string PayerID, string AccountID, string merchantMsg, string merchantadditionalData)
		{
			return Exchange(new Request("05", PcID)
				.Add(CARD_TYPE, CardType)
				.AmountAndPayer(Amount, PayerID)
				.Number(ACCOUNT_ID, AccountID, false, MaxIdDigits, Result.return_codes.ERR_PC_INVALID_INPUT_ACCOUNTID)
				.Merchant(merchantMsg, merchantadditionalData));
		}

		public Result RalnotiaCitizenCharge(string PcID, string Amount, string PayerID, string merchantMsg, string merchantadditionalData)
		{
			return Exchange(new Request("06", PcID)
				.AmountAndPayer(Amount, PayerID)
				.Merchant(merchantMsg, merchantadditionalData));
		}

		/// <summary>
		/// The QR code has no digit check. Its only limit is the 999-byte field size in Fields, and
		/// going past it makes Exchange return ERR_PC_PREPARE_TLV_MSG_FAILED.
		/// </summary>
		public Result PrintQRCode(string PcID, string qrCode, string merchantMsg, string merchantadditionalData)
		{
			return Exchange(new Request("07", PcID)
				.Add(QR_CODE, qrCode)
				.Merchant(merchantMsg, merchantadditionalData));
		}

		/// <summary>The fields of one request, and the first input error found while adding them.</summary>
		private class Request
		{
			/// <summary>
			/// ProcessCode is kept so that ReadReply can require the same code in the reply. PcID
			/// is copied to the Result whatever the outcome.
			/// </summary>
			public readonly string ProcessCode, PcID;
			/// <summary>
			/// A list rather than a dictionary, so fields keep their order and a tag may repeat, as
			/// tag 14 does once per multi-payment entry.
			/// </summary>
			public readonly List<KeyValuePair<string, string>> Fields = new List<KeyValuePair<string, string>>();
			/// <summary>
			/// Zero while no check has failed, otherwise the first failing return code as an int.
			/// </summary>
			public int Error;

			public Request(string processCode, string PcID)
			{
				ProcessCode = processCode;
				this.PcID = PcID;
				// Only a real request starts with the process code and PcID. A null process code
				// leaves the list empty for a nested entry.
				if (processCode != null)
					Add(PROCESS_CODE, processCode).Add(PC_ID, PcID);
			}

			public Request Add(string tag, string value)
			{
				// Null is sent as an empty value with length 000.
				Fields.Add(new KeyValuePair<string, string>(tag, value ?? ""));
				return this;
			}

			/// <summary>
			/// The first failure wins: the caller gets the code of the earliest failing check,
			/// however many later checks fail.
			/// </summary>
			public void Fail(Result.return_codes code)
			{
				if (Error == 0)
					Error = (int)code;
			}

			public Request Number(string tag, string value, bool required, int maxDigits, Result.return_codes code)
			{
				if (!IsNumber(value, required, maxDigits))
					Fail(code);
				// The field is added even when it is invalid, so the chain keeps going. Exchange
				// then returns the error without sending.
				return Add(tag, value);
			}

			public Request AmountAndPayer(string amount, string payerID)
			{
				return Number(AMOUNT, amount, true, MaxAmountDigits, Result.return_codes.ERR_PC_INVALID_AMOUNT)
					.Number(PAYER_ID, payerID, false, MaxIdDigits, Result.return_codes.ERR_PC_INVALID_INPUT_PAYERID);
			}

			/// <summary>
			/// The limits count string characters, not bytes: 200 for the message and 500 for the
			/// additional data. Null counts as empty.
			/// </summary>
			public Request Merchant(string message, string additionalData)
			{
				if ((message ?? "").Length > MaxMerchantMsg)
					Fail(Result.return_codes.ERR_PC_INVALID_INPUT_MERCHANT_MESSAGE);
				if ((additionalData ?? "").Length > MaxMerchantData)
					Fail(Result.return_codes.ERR_PC_INVALID_INPUT_MERCHANT_FIELD);
				return Add(MERCHANT_MSG, message).Add(MERCHANT_DATA, additionalData);
			}
		}

		/// <summary>Digits 0-9 only, at most maxDigits; a required number is present and not zero.</summary>
		private static bool IsNumber(string value, bool required, int maxDigits)
		{
			// Null or empty passes only when the value is optional.
			if (string.IsNullOrEmpty(value))
				return !required;
			// Only ASCII digits are allowed, and a required value needs one non-zero digit. "000"
			// fails as required, "0" passes as optional, "12x" always fails, and a 13-digit amount
			// fails the 12-digit limit.
			return value.Length <= maxDigits && value.All(c => c >= '0' && c <= '9') && (!required || value.Trim('0') != "");
		}

		/// <summary>
		/// Encodes the fields in order as tag, 3-digit byte count and UTF-8 value. Tag 03 with
		/// "12000" gives "03005" then "12000".
		/// </summary>
		private static byte[] Fields(List<KeyValuePair<string, string>> fields)
		{
			List<byte> bytes = new List<byte>();
			foreach (KeyValuePair<string, string> field in fields)
			{
				byte[] value = Encoding.UTF8.GetBytes(field.Value);
				// The count has only three digits, so a value of 1000 bytes or more throws.
				// Exchange catches the exception.
				if (value.Length > 999)
					throw new ArgumentException(string.Format("field {0} has {1} bytes", field.Key, value.Length));
				// The count is in UTF-8 bytes, so a non-ASCII character counts as two bytes or
				// more.
				bytes.AddRange(Encoding.ASCII.GetBytes(field.Key + value.Length.ToString("D3")));
				bytes.AddRange(value);
			}
			return bytes.ToArray();
		}

		/// <summary>
		/// CRC-16 with polynomial 0x1021 and start 0xFFFF, processed most significant bit first
		/// over the first count bytes. ReadReply uses the same routine to check replies.
		/// </summary>
		private static ushort Crc16(byte[] data, int count)
		{
			ushort crc = 0xFFFF;
			for (int i = 0; i < count; i++)
			{
				// Each byte enters the high half of the register before eight shift steps. A bit
				// shifted out of the top brings in the polynomial.
				crc ^= (ushort)(data[i] << 8);
				for (int bit = 0; bit < 8; bit++)
					crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
			}
			return crc;
		}

		private Result Exchange(Request request)
		{
			Result result = new Result();
			result.PcID = request.PcID;
			byte[] reply = null;
			// Input errors are reported ahead of bad connection settings, so a bad amount under a
			// bad CommunicationType gives the amount code.
			int code = request.Error != 0 ? request.Error : CheckConnection();
			if (code == 0)
			{
				byte[] record = null;
				try
				{
					byte[] fields = Fields(request.Fields);
					// LLLL has four digits, so more than 9999 field bytes cannot be framed.
					if (fields.Length > 9999)
						throw new ArgumentException(string.Format("record has {0} bytes", fields.Length));
					// Frame: a 4-digit field count, the fields, then the CRC as 4 upper-case hex
					// digits. Thirteen field bytes give "0013" as the head.
					record = Encoding.ASCII.GetBytes(fields.Length.ToString("D4"))
						.Concat(fields).Concat(Encoding.ASCII.GetBytes(Crc16(fields, fields.Length).ToString("X4"))).ToArray();
					_Logger.Info(string.Format("Send to POS = {0} ", Encoding.UTF8.GetString(record)));
				}
				catch (Exception e)
				{
					_Logger.Error(string.Format("Prepare TLV : {0} ", e.Message));
					code = (int)Result.return_codes.ERR_PC_PREPARE_TLV_MSG_FAILED;
				}
				// Any value other than "SERIAL" means TCP here, because CheckConnection has
				// already refused every other value.
				if (code == 0)
					code = _Connection.CommunicationType == "SERIAL" ? OverSerial(record, out reply) : OverTcp(record, out reply);
			}
			// reply is non-null here, because both transports set it whenever they return zero.
			if (code == 0)
				code = ReadReply(reply, request.ProcessCode, result);
			// A local error replaces ReturnCode. Otherwise ReturnCode keeps the terminal's own
			// return code, which may itself report a failure.
			if (code != 0)
				result.ReturnCode = code;
			_Logger.Info(string.Format("Process code {0} -> ReturnCode = {1} ", request.ProcessCode, result.ReturnCode));
			return result;
		}

		private int CheckConnection()
		{
			Connection c = _Connection;
			// The checks run in this order, and the first one that fails decides the code.
			if (c.CommunicationType != "SERIAL" && c.CommunicationType != "TCP/IP")
				return (int)Result.return_codes.ERR_PC_INVALID_POSPC_COMMUNICATION_TYPE;
			if (c.CommunicationType == "SERIAL" && string.IsNullOrEmpty(c.PC_PORT_Name))
				return (int)Result.return_codes.ERR_PC_INVALID_INPUT_PORTNAME;
			if (c.CommunicationType == "SERIAL" && c.PC_PORT_BaudRate <= 0)
				return (int)Result.return_codes.ERR_PC_INVALID_PORT_PARAMETERS;
			if (c.CommunicationType == "TCP/IP" && (c.POS_PORTtcp <= 0 || c.POS_PORTtcp > 65535))
				return (int)Result.return_codes.ERR_PC_INVALID_INPUT_TCP_SOCKET_PORT;
			// One timeout setting serves both transports, but its error code depends on the
			// transport.
			if (c.PC_PORT_ReadTimeout <= 0)
				return (int)(c.CommunicationType == "SERIAL" ? Result.return_codes.ERR_PC_INVALID_INPUT_TIMEOUT
					: Result.return_codes.ERR_PC_INVALID_INPUT_TCP_SOCKET_RECEIVED_TIMEOUT);
			return 0;
		}

		private int OverSerial(byte[] record, out byte[] reply)
		{
			reply = null;
			using (SerialPort port = new SerialPort(_Connection.PC_PORT_Name, _Connection.PC_PORT_BaudRate))
			{
				port.ReadTimeout = port.WriteTimeout = _Connection.PC_PORT_ReadTimeout;
				try
				{
					port.Open();
				}
				catch (Exception e)
				{
					_Logger.Error(string.Format("Open {0} : {1} ", _Connection.PC_PORT_Name, e.Message));
					// The using block disposes of the port on every return path, these early ones
					// included.
					return (int)Result.return_codes.ERR_PC_PORT_OPEN_FAILED;
				}
				try
				{
					port.Write(record, 0, record.Length);
				}
				catch (Exception e)
				{
					_Logger.Error(string.Format("Write {0} : {1} ", _Connection.PC_PORT_Name, e.Message));
					return (int)Result.return_codes.ERR_PC_PORT_TIMEOUT_FOR_SEND;
				}
				// The reply is read from the port's underlying stream, so Receive treats serial
				// and TCP alike.
				return Receive(port.BaseStream, Result.return_codes.ERR_PC_PORT_EXCEPTION_FOR_REC, out reply);
			}
		}

		private int OverTcp(byte[] record, out byte[] reply)
		{
			reply = null;
			using (TcpClient client = new TcpClient())
			{
				try
				{
					// The connect is bounded by the same timeout as the reads. A failed connect
					// surfaces from Wait as an AggregateException, so GetBaseException gives the
					// socket's own message.
					if (!client.ConnectAsync(_Connection.POS_IP, _Connection.POS_PORTtcp).Wait(_Connection.PC_PORT_ReadTimeout))
						throw new TimeoutException("no answer to connect");
				}
				catch (Exception e)
				{
					_Logger.Error(string.Format("Connect {0}:{1} : {2} ", _Connection.POS_IP, _Connection.POS_PORTtcp, e.GetBaseException().Message));
					return (int)Result.return_codes.ERR_PC_TCP_SOCKET_FAILED;
				}
				NetworkStream stream = client.GetStream();
				// Set before writing, so a stalled write or read ends in an exception instead of
				// blocking.
				stream.ReadTimeout = stream.WriteTimeout = _Connection.PC_PORT_ReadTimeout;
				try
				{
					stream.Write(record, 0, record.Length);
				}
				catch (Exception e)
				{
					_Logger.Error(string.Format("Send : {0} ", e.Message));
					return (int)Result.return_codes.ERR_PC_TCP_SOCKET_SEND_MSG_FAILED;
				}
				return Receive(stream, Result.return_codes.ERR_PC_TCP_SOCKET_RECEIVED_MSG_FAILED, out reply);
			}
		}

		/// <summary>Reads one record; reply is its fields and CRC, without the length.</summary>
		private int Receive(Stream stream, Result.return_codes failure, out byte[] reply)
		{
			reply = null;
			try
			{
				int length;
				// The first four bytes must parse as a decimal count. That many field bytes plus
				// four CRC characters are then read, so a head of "0022" means 26 more bytes.
				byte[] head = ReadBytes(stream, 4);
				if (head == null || !int.TryParse(Encoding.ASCII.GetString(head), out length) || length < 0)
					return (int)Result.return_codes.ERR_PC_INVALID_REC_SIZE;
				// When reply is non-null it is at least four bytes long, and ReadReply relies on
				// this to find the CRC.
				reply = ReadBytes(stream, length + 4);
				_Logger.Info(string.Format("Received from POS = {0}{1} ", Encoding.UTF8.GetString(head), reply == null ? "" : Encoding.UTF8.GetString(reply)));
				return reply == null ? (int)Result.return_codes.ERR_PC_INVALID_REC_SIZE : 0;
			}
			catch (Exception e)
			{
				_Logger.Error(string.Format("Receive : {0} ", e.Message));
				SocketError? socketError = (e.InnerException as SocketException)?.SocketErrorCode;
				// A serial read that times out throws TimeoutException. A socket read that times
				// out throws an IOException wrapping a SocketException with TimedOut or
				// WouldBlock. Both map to the receive timeout code, and any other exception gets
				// the transport's own failure code.
				bool timedOut = e is TimeoutException || socketError == SocketError.TimedOut || socketError == SocketError.WouldBlock;
				return (int)(timedOut ? Result.return_codes.ERR_PC_PORT_TIMEOUT_FOR_REC : failure);
			}
		}

		/// <summary>Exactly count bytes, or null when the stream ends first.</summary>
		private static byte[] ReadBytes(Stream stream, int count)
		{
			byte[] buffer = new byte[count];
			// Read may return fewer bytes than asked, so the loop runs until count is reached. A
			// zero return means the other side has closed.
			for (int read = 0, n; read < count; read += n)
				if ((n = stream.Read(buffer, read, count - read)) <= 0)
					return null;
			return buffer;
		}

		private int ReadReply(byte[] reply, string processCode, Result result)
		{
			// The last four bytes are the CRC text, and length is the field part it covers.
			int length = reply.Length - 4;
			// Compared as text, so the terminal must send the CRC as upper-case hex.
			if (Encoding.ASCII.GetString(reply, length, 4) != Crc16(reply, length).ToString("X4"))
				return (int)Result.return_codes.ERR_POS_PC_CRCERROR_INVALID_DATA;
			Dictionary<string, string> fields = new Dictionary<string, string>();
			for (int at = 0; at < length; )
			{
				int size;
				// Each field needs a 2-byte tag and a 3-digit size and must end within the field
				// part. Any overrun makes the whole reply invalid.
				if (at + 5 > length || !int.TryParse(Encoding.ASCII.GetString(reply, at + 2, 3), out size) || size < 0 || at + 5 + size > length)
					return (int)Result.return_codes.ERR_PC_INVALID_REC_SIZE;
				// A repeated tag keeps its last value.
				fields[Encoding.ASCII.GetString(reply, at, 2)] = Encoding.UTF8.GetString(reply, at + 5, size);
				at += 5 + size;
			}
			// A missing tag reads as an empty string, so absent reply fields become "" rather than
			// null.
			Func<string, string> field = tag => fields.ContainsKey(tag) ? fields[tag] : "";
			// The reply must carry the request's process code. A missing code fails too, because
			// "" never matches.
			if (field(PROCESS_CODE) != processCode)
				return (int)Result.return_codes.ERR_PC_INVALID_REC_PROCESS_CODE;
			int returnCode;
			// The terminal's return code is taken as it is. It only has to parse as an integer.
			if (!int.TryParse(field(RETURN_CODE), out returnCode))
				return (int)Result.return_codes.ERR_POS_INVALID_DATA;
			result.ReturnCode = returnCode;
			result.ReasonCode = field(REASON_CODE);
			result.SerialTransaction = field(SERIAL);
			result.TraceNumber = field(TRACE);
			result.TerminalNo = field(TERMINAL);
			result.TransactionDate = field(DATE);
			result.TransactionTime = field(TIME);
			result.PAN = field(PAN);
			result.AccountNo = field(ACCOUNT_NO);
			result.TotalAmount = field(TOTAL_AMOUNT);
			result.DiscountAmount = field(DISCOUNT);
			result.EsfRecordCharge = field(ESF_CHARGE);
			result.ReqID = field(REQ_ID);
			return 0;
		}
	}
}
