/*
 * Defines the numeric return codes and the Result record that carries one transaction's outcome
 * back to a caller. Result is a plain set of settable properties, each backed by a private field,
 * with no checks or behavior of its own. Whoever builds a Result fills the fields it has, and the
 * caller reads ReturnCode to decide how to treat the rest.
 */
namespace CommonCode.POS_PC 
{
	public class Result
	{
		/// <summary>
		/// The values form numeric groups: 100 is RET_OK, 101 to 134 and 161 to 176 carry ERR_
		/// names, then 177 and 178, and 200 is the last member. No member uses 135 to 160.
		/// </summary>
		public enum return_codes : int
		{ 
			RET_OK = 100,
			ERR_PC_INVALID_REC_SIZE = 101,
			ERR_POS_INVALID_DATA = 102,
			ERR_PC_INVALID_REC_PROCESS_CODE = 103,
			ERR_PC_INVALID_AMOUNT = 104,
			ERR_PC_INVALID_INPUT_PAYERID = 105,
			ERR_PC_INVALID_INPUT_TIMEOUT = 106,
			ERR_PC_PORT_TIMEOUT_FOR_REC = 107,
			ERR_POS_RESPONSE_RECEIVED_TOO_LATE = 108,
			ERR_POS_FAILED_TRANSACTION = 109,
			ERR_POS_PRINTER = 110,
			ERR_POS_COMMUNICATION = 111,
			ERR_POS_TO_SEND_TRANSACTION = 112,
			ERR_PC_INVALID_INPUT_PORTNAME = 113,
			ERR_POS_USER_ABORT = 114,
			ERR_PC_INVALID_INPUT_BILLID = 115,
			ERR_PC_INVALID_INPUT_PAYID = 116,
			ERR_PC_PORT_OPEN_FAILED = 117,
			ERR_PC_PORT_ACCESS_FAILED = 118,
			ERR_PC_INVALID_PORT_STATE = 119,
			ERR_PC_INVALID_PORT_PARAMETERS = 120,
			ERR_PC_INVALID_PORT_NAME = 121,
			ERR_PC_NULL_STR_TO_WRITE_IN_PORT = 122,
			ERR_PC_PORT_TIMEOUT_FOR_SEND = 123,
			ERR_POS_CARD_SWIPE_FAILED = 124,
			ERR_PC_INVALID_INPUT_ACCOUNTID = 125,
			ERR_POS_INVALID_INPUT_ACCOUNTID = 126,
			ERR_POS_INVALID_INPUT_PAYERID = 127,
			ERR_POS_INVALID_INPUT_AMOUNT = 128,
			ERR_POS_INVALID_INPUT_REFRENCE_NUMBER = 129,
			ERR_POS_INVALID_INPUT_BILL_ID = 130,
			ERR_POS_INVALID_INPUT_PAYMENT_ID = 131,
			ERR_POS_INVALID_INPUT_ADDITIONALDATA = 132,
			ERR_POS_INVALID_MULTI_PAYMENT_AMOUNT = 133,
			ERR_POS_UNCONFIRM_REC_DATA = 134,

			ERR_PC_INVALID_INPUT_MULTI_PAYMENT_REQUEST_LIST = 161,
			ERR_PC_INVALID_INPUT_MULTI_PAYMENT_AMOUNT = 162,
			ERR_PC_INVALID_INPUT_REFERENCE_NUMBER = 163,
		
			ERR_POS_PC_CRCERROR_INVALID_DATA = 164,
			ERR_PC_INVALID_POSPC_COMMUNICATION_TYPE = 165,
			ERR_PC_INVALID_INPUT_TCP_SOCKET_PORT = 166,
			ERR_PC_INVALID_INPUT_TCP_SOCKET_RECEIVED_TIMEOUT = 167,
			ERR_PC_TCP_SOCKET_FAILED = 168,
			ERR_PC_TCP_SOCKET_SEND_MSG_FAILED = 169,
			ERR_PC_TCP_SOCKET_RECEIVED_MSG_FAILED = 170,
			ERR_PC_INVALID_INPUT_MERCHANT_MESSAGE = 171,
			ERR_PC_PREPARE_TLV_MSG_FAILED = 172,
			ERR_PC_PORT_EXCEPTION_FOR_REC = 173,
			ERR_PC_NULL_STR_IN_READ_PORT = 174,
			ERR_PC_CALCULATE_CRC_ERROR = 175,
			ERR_PC_INVALID_INPUT_MERCHANT_FIELD = 176,

			/// <summary>
			/// RET_OK_RequestID and RET_POS_Busy have no ERR_ prefix, yet a check against RET_OK
			/// (100) alone will not match 177 or 178.
			/// </summary>
			RET_OK_RequestID = 177,
			RET_POS_Busy = 178,
			ERR_POS_PC_OTHER = 200
		};
		public string ReqID {
			set{ m_ReqID = value; }
			get{ return (m_ReqID); }
		}
		public string SerialTransaction {
			set{ m_SerialTransaction = value; }
			get{ return (m_SerialTransaction); }
		}
		public string TraceNumber {
			set{ m_TraceNumber = value; }
			get{ return (m_TraceNumber); }
		}
		public string TerminalNo {
			set{ m_TerminalNo = value; }
			get{ return (m_TerminalNo); }
		}
		public string TransactionDate {
			set{ m_TransactionDate = value; }
			get{ return (m_TransactionDate); }
		}
		public string TransactionTime {
			set{ m_TransactionTime = value; }
			get{ return (m_TransactionTime); }
		}
		public string PAN {
			set{ m_PAN = value; }
			get{ return (m_PAN); }
		}
		public string AccountNo {
			set{ m_AccountNo = value; }
			get{ return (m_AccountNo); }
		}
		public string ReasonCode {
			set{ m_ReasonCode = value; }
			get{ return (m_ReasonCode); }
		}
		/// <summary>
		/// Stored as int, not as return_codes, so compare through a cast: (int)return_codes.RET_OK
		/// is 100.
		/// </summary>
		public int ReturnCode {
			set{ m_ReturnCode = value; }
			get{ return (m_ReturnCode); }
		}
		public string PcID {
			set{ m_PcId = value; }
			get{ return (m_PcId); }
		}

		/// <summary>
		/// Amounts stay strings here, with no parsing or range check; their format is whatever the
		/// producer writes.
		/// </summary>
		public string TotalAmount {
			set{ m_TotalAmount = value; }
			get{ return (m_TotalAmount); }
		}

		public string DiscountAmount {
			set{ m_DiscountAmount = value; }
			get{ return (m_DiscountAmount); }
		}

		public string EsfRecordCharge {
			set{ m_EsfRecordCharge = value; }
			get{ return (m_EsfRecordCharge); }
		}

		/// <summary>
		/// Every string field starts as "", so a getter returns an empty string rather than null
		/// until its setter is given another value.
		/// </summary>
		string m_ReqID = "";
		string m_SerialTransaction = "";
		string m_TraceNumber = "";
		string m_TerminalNo = "";
		string m_TransactionDate = "";
		string m_TransactionTime = "";
		string m_PAN = "";
		string m_AccountNo = "";
		string m_ReasonCode = "";
		/// <summary>
		/// Starts at 0, which is no return_codes member, so a Result whose code was never set
		/// cannot be mistaken for RET_OK.
		/// </summary>
		private int m_ReturnCode = 0;
		string m_PcId = "";
		string m_TotalAmount = "";
		string m_DiscountAmount = "";
		string m_EsfRecordCharge = "";

		public Result()
		{
		}	
	}
}
