/*
 * Exposes one entry point per POS operation and forwards each to a fresh Transaction built from
 * connection settings held in the registry. The settings are read once, in the constructor,
 * through Get_Connection_Info, and that stored connection info is passed to every Transaction this
 * instance creates. Registry changes made afterwards are therefore not seen until a new Services
 * is built. The operation methods do no checking of their own and return whatever Result the
 * Transaction method produces.
 */
using System;
using CommonCode.POS_PC;

namespace CommonCode
{

    public class Services
    {
        /// <summary>The number a client sends as ServiceCode.</summary>
        public enum eServiceCode
        {
            SALE = 1,
            /// <summary>
            /// Members after SALE count up by one: PAYMENT is 2, MULTIPAYMENT 3, BILL_PAYMENT 4,
            /// and PRINT_QRCODE is 8.
            /// </summary>
            PAYMENT,
            MULTIPAYMENT,
            BILL_PAYMENT,
            RALNOTIA_RESELLER_CHARGE,
            RALNOTIA_RESELLER_CHARGE_EVC,
            RALNOTIA_CITIZEN_CHARGE,
            PRINT_QRCODE
        }

        /// <summary>
        /// Set by the constructor and only read afterwards.
        /// </summary>
        private Transaction.Connection _ConnectionInfo;

        public Services() {
            this._ConnectionInfo = this.Get_Connection_Info();
        }

        public Transaction.Connection Get_Connection_Info()
        {
            // Each call builds its own logger and Registery, so it reads the registry anew; append
            // true keeps any existing log content and writes a header only when the file is
            // missing.
            SimpleLogger logh = new SimpleLogger(true);
            Registery regisH = new Registery();
            Transaction.Connection ConnectionInfo = new Transaction.Connection();
            // Any failure, such as a non-numeric port or timeout, is logged and returns what was
            // filled so far instead of throwing.
            try
            {
                ConnectionInfo.CommunicationType = regisH.Get_CommunicationType();
                // Type names are matched exactly, so any other value, including "tcp/ip" in lower
                // case, fills only CommunicationType and logs nothing.
                if (ConnectionInfo.CommunicationType == "SERIAL")
                {
                    ConnectionInfo.PC_PORT_Name = regisH.Get_PC_PORT_Name();
                    ConnectionInfo.PC_PORT_BaudRate = regisH.Get_PC_PORT_BaudRate();
                    ConnectionInfo.PC_PORT_ReadTimeout = regisH.Get_PC_PORT_ReadTimeout();

                    logh.Info( String.Format("Connection_Info -> CommunicationType = {0} ,PC_PORT_Name = {1} ",ConnectionInfo.CommunicationType,ConnectionInfo.PC_PORT_Name));
                }
                else if (ConnectionInfo.CommunicationType == "TCP/IP")
                {
                    ConnectionInfo.POS_IP = regisH.Get_POS_IP();
                    ConnectionInfo.POS_PORTtcp = regisH.Get_POS_TCP_PORT();
                    // The read timeout value is also used for TCP/IP.
                    ConnectionInfo.PC_PORT_ReadTimeout = regisH.Get_PC_PORT_ReadTimeout();

                    logh.Info(String.Format("Connection_Info -> CommunicationType = {0} ,POS_IP = {1} , POS_PORT ={2} ", ConnectionInfo.CommunicationType, ConnectionInfo.POS_IP, ConnectionInfo.POS_PORTtcp));
                }
            }

            catch (Exception e)
            {
                logh.Error(String.Format("Connection_Info -> {0} ", e.Message));
                return ConnectionInfo;
            }
            return ConnectionInfo;
        }
        

        public Result Sale(
            string PcID,
            string Amount,
            string PayerId,
            string MerchantMsg,
            string MerchantadditionalData
        )
        {
            // Each operation builds its own Transaction from the stored connection info.
            Transaction tranH = new Transaction (this._ConnectionInfo);
            return tranH.Debits_Goods_And_Service(PcID, Amount, PayerId, MerchantMsg, MerchantadditionalData);


        }

        public Result Bill_Payment(
            string PcID,
            string BillID,
            string PayID,
            string MerchantMsg,
            string MerchantadditionalData
        )
        {
            Transaction tranH = new Transaction (this._ConnectionInfo);
            return tranH.Bill_Payment_Service(PcID, BillID, PayID, MerchantMsg, MerchantadditionalData);


        }

        public Result Payment(
            string PcID, 
            string Amount, 
            string PayerID, 
            string AccountID, 
            string MerchantMsg,
            string MerchantadditionalData
        )
        {
            Transaction tranH = new Transaction(this._ConnectionInfo);
            // MerchantadditionalData is passed ahead of MerchantMsg here, the reverse of Sale's
            // order; keep this in step with the parameter order of Transaction.Payment.
            return tranH.Payment(PcID, Amount, PayerID, AccountID , MerchantadditionalData , MerchantMsg);

        }

        public Result MultiPayment(
            string PcID, 
            string TotalAmount, 
            Transaction.MultiPaymentReqDataSet[] RequestList, 
            byte PrintDetail,
            string MerchantMsg,
            string MerchantadditionalData
        )
        {
            Transaction tranH = new Transaction(this._ConnectionInfo);
            // As in Payment, additional data goes ahead of the merchant message; PrintDetail and
            // RequestList pass through unchecked.
            return tranH.MultiPayment(PcID, TotalAmount, RequestList, PrintDetail, MerchantadditionalData , MerchantMsg);
        }

        public Result RalnotiaResellerCharge(
            string PcID, 
            string CardType, 
            string Amount,
            string PayerID, 
            string AccountID, 
            string merchantMsg,
            string merchantadditionalData
        )
        {
            Transaction tranH = new Transaction(this._ConnectionInfo);
            return tranH.RalnotiaResellerCharge(PcID,CardType,Amount,PayerID,AccountID,merchantMsg, merchantadditionalData);
        }

        public Result RalnotiaCitizenCharge(
            string PcID,
            string Amount,
            string PayerID, 
            string merchantMsg,
            string merchantadditionalData
        )
        {
            Transaction tranH = new Transaction(this._ConnectionInfo);
            return tranH.RalnotiaCitizenCharge(PcID,Amount, PayerID,merchantMsg, merchantadditionalData);
        }

        public Result PrintQRCode(
            string PcID, 
            string qrCode,
            string merchantMsg,
            string merchantadditionalData
        )
        {
            Transaction tranH = new Transaction(this._ConnectionInfo);
            return tranH.PrintQRCode(PcID, qrCode,merchantMsg, merchantadditionalData);
        }
    }
}
