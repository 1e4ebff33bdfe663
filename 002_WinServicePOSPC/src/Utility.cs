/*
 * Turns one JSON request text into a call on CommonCode.Services and returns that call's Result.
 * RunServiceOnPos logs the text, deserializes it into a SyrinorService and hands it to CallService
 * tagged as WIN_SERVICE. CallService fills defaults for some optional fields, picks the operation
 * from ServiceCode and passes trimmed fields to the matching Services method. Most failures are
 * logged and swallowed, leaving the caller a fresh Result. No state is shared between calls: each
 * call builds its own logger and Services object. AddLog writes to the Windows event log.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.ServiceProcess;
using CommonCode;
using Newtonsoft.Json;
using POS_PC = CommonCode.POS_PC;

public static class Utility
{

    /// <summary>
    /// Writes Value to the Windows event log under the source that PCService's constructor creates
    /// when it is missing. The socket listener uses it for the bound address and for exceptions.
    /// </summary>
    public static void AddLog(string Value)
    {
        EventLog.WriteEntry(@"POSPC SYRINOR", Value);
    }
    
    
    /// <summary>
    /// content is the whole text the listener gathered once the outer JSON object closed. The
    /// returned Result is serialized by the caller and sent back over the socket.
    /// </summary>
    public static CommonCode.POS_PC.Result RunServiceOnPos(string content)
    {

        CommonCode.SimpleLogger logger= new CommonCode.SimpleLogger(true);
        JsonSerializerSettings setting = new JsonSerializerSettings();
        // When deserializing, this setting makes JSON null values leave properties at their
        // defaults instead of assigning null.
        setting.NullValueHandling = NullValueHandling.Ignore;              //no Null in Json Result
        // Stays null when the text is not valid JSON for SyrinorService; CallService then returns
        // a new Result without calling any service.
        WCFServiceLibrary.SyrinorService objNewRequest = null;
        try
        {

                
            logger.Info(string.Format("Read  bytes {0} from socket ..", content.Length));
            logger.Info(string.Format("Read from socket Data = {0} ", content));

            //Deserialize
            objNewRequest = JsonConvert.DeserializeObject<WCFServiceLibrary.SyrinorService>(content, setting);

        }
        catch (Exception Excep)
        {
            // Only the exception message is logged. Execution goes on with a null request, so the
            // caller still gets a Result rather than an exception.
            logger.Error(string.Format("Exception : {0} ", Excep.Message));
        }


        // The WIN_SERVICE tag only chooses which banner line CallService logs. It has no effect on
        // which operation runs.
        return CallService(objNewRequest , (short)POS_PC.OP_Type.WIN_SERVICE );
    } 


    /// <summary>
    /// The operation comes from parameter.ServiceCode, not from whichService. objres is returned as
    /// a new Result unless the chosen service call returns one. A null parameter returns at once,
    /// before anything is logged.
    /// </summary>
    internal static CommonCode.POS_PC.Result CallService(WCFServiceLibrary.SyrinorService parameter , short whichService )
	{

            CommonCode.SimpleLogger logger= new CommonCode.SimpleLogger(true);
            CommonCode.POS_PC.Result objres=new POS_PC.Result();
            // If the conversion below throws, this keeps 0, and the field defaults after it are
            // skipped because they share one try block.
            int ReceiveServiceCode=0;            
            Services objSrv;

            if (parameter== null)
                return objres;

            //Convert Service Code to integer
            try{

                // For example, a ServiceCode of "3" becomes 3 and selects the case whose
                // eServiceCode value is 3. Text such as "abc" throws FormatException, which is
                // caught below.
                ReceiveServiceCode = Convert.ToInt32(parameter.ServiceCode);
                if(string.IsNullOrEmpty(parameter.MerchantMsg))
                    parameter.MerchantMsg="";

                if(string.IsNullOrEmpty(parameter.MerchantadditionalData))
                    parameter.MerchantadditionalData="";
                
                // Unlike the neighbouring checks, this one tests only for null, so an empty
                // PayerId is kept as it is. Either way, the later PayerId.Trim() calls never see
                // null.
                if(parameter.PayerId == null)

                    parameter.PayerId="";

                // When PcID, PrintDetail or AccountID are missing or empty, they default to "1",
                // "0" and "0", so Trim and Convert.ToByte get text. Amount, BillID, PayID, QRCode
                // and TotalAmount get no default, so a null there makes Trim throw inside the
                // case's try block.
                if(string.IsNullOrEmpty(parameter.PcID ))
                    parameter.PcID="1";

                if(string.IsNullOrEmpty(parameter.PrintDetail ))
                    parameter.PrintDetail="0";

                if(string.IsNullOrEmpty(parameter.AccountID ))
                    parameter.AccountID="0";

            }
            catch(Exception excep){

                logger.Error(string.Format("Exception : {0} ", excep.Message));
            }
                
	        // A new Services instance is made for each request, so nothing carries over from one
	        // request to the next.
	        objSrv=new CommonCode.Services();

            

	        if (whichService==(short)POS_PC.OP_Type.WIN_SERVICE)
	            logger.Info("*** WINSERVICE ***");
	        
	        if (whichService==(short)POS_PC.OP_Type.WEB_SERVICE)
	            logger.Info("*** WEBSERVICE ***");
	            
	        // A code that matches no case falls through with objres left as the new Result. That
	        // Result is still logged and returned.
	        switch(ReceiveServiceCode)
	        {
	            case (int)Services.eServiceCode.SALE:
	                    logger.Info("***  Call Sale Function ..");
	                    logger.Info(string.Format("PC_ID = {0} ", parameter.PcID));
	                    logger.Info(string.Format("Amount = {0} ", parameter.Amount));
	                    logger.Info(string.Format("PayerId = {0} ", parameter.PayerId));
	                    logger.Info(string.Format("MerchantMsg = {0} ", parameter.MerchantMsg));
	                    logger.Info(string.Format("MerchantadditionalData = {0} ", parameter.MerchantadditionalData));
	                    

	                try{

	                    // Only the identifying fields are trimmed. MerchantMsg and
	                    // MerchantadditionalData are passed exactly as received.
	                    objres=objSrv.Sale(parameter.PcID.Trim(),
	                                         parameter.Amount.Trim(),
	                                         parameter.PayerId.Trim(),
	                                         parameter.MerchantMsg,
	                                         parameter.MerchantadditionalData);

	                   }
	                catch(Exception Excep)
	                {
	                    logger.Error(string.Format("Exception : {0} ", Excep.Message));
	                }
	                
	                break;
	                
	            case (int)Services.eServiceCode.PAYMENT:
	                    logger.Info("***  Call Payment Function ..");
	                    logger.Info(string.Format("PC_ID = {0} ", parameter.PcID));
	                    logger.Info(string.Format("Amount = {0} ", parameter.Amount));
	                    logger.Info(string.Format("PayerId = {0} ", parameter.PayerId));
	                    logger.Info(string.Format("AccountID = {0} ", parameter.AccountID));
	                    logger.Info(string.Format("MerchantadditionalData = {0} ", parameter.MerchantadditionalData));
	                    

	                try{
	                    // AccountID is safe to trim here because the default step replaced a
	                    // missing value with "0".
	                    objres=objSrv.Payment(parameter.PcID.Trim(),
	                                             parameter.Amount.Trim(),
	                                             parameter.PayerId.Trim(),
	                                             parameter.AccountID.Trim(),
	                                             parameter.MerchantMsg,
	                                             parameter.MerchantadditionalData);
	                   }
	                catch(Exception Excep)
	                {
	                    logger.Error(string.Format("Exception : {0} ", Excep.Message));
	                }
	                
	                break;
	                
	             case (int)Services.eServiceCode.MULTIPAYMENT:
                    // i counts the entries copied so far, and it is also the next free slot in
                    // ReqDataSet.
                    int i=0;
                    logger.Info("***  Call Multi Payment Function ..");
	                logger.Info(string.Format("PC_ID = {0} ", parameter.PcID));
	                logger.Info(string.Format("TotalAmount = {0} ", parameter.TotalAmount));
	                logger.Info(string.Format("PrintDetail = {0} ", parameter.PrintDetail));

                    // There are ten fixed slots. Entries are copied in list order, and any slots
                    // left unused keep their default values.
                    CommonCode.POS_PC.Transaction.MultiPaymentReqDataSet[] ReqDataSet = new  CommonCode.POS_PC.Transaction.MultiPaymentReqDataSet[10] ;
                                        
                    // RequestList must be non-null here, because this loop sits outside any try
                    // block in this method. An exception from it would reach RunServiceOnPos and
                    // the listener.
                    foreach (CommonCode.POS_PC.Transaction.MultiPaymentReqDataSet RequestPacket in parameter.RequestList)
                    {

                        // When an eleventh entry arrives, i is 10. The method then returns this
                        // error code without calling MultiPayment, which also skips the response
                        // log at the end.
                        if (i >= ReqDataSet.Length)
                        {
                            logger.Error(string.Format("RequestList has more than {0} entries", ReqDataSet.Length));
                            objres.ReturnCode = (int)POS_PC.Result.return_codes.ERR_PC_INVALID_INPUT_MULTI_PAYMENT_REQUEST_LIST;
                            return objres;
                        }

                        ReqDataSet[i].AccountID =  RequestPacket.AccountID ;                        
                        ReqDataSet[i].Amount=RequestPacket.Amount ;
                        // A missing PayerID is sent as "", matching the default given to PayerId
                        // for the single-payment cases.
                        ReqDataSet[i].PayerID=RequestPacket.PayerID ?? "" ;

                        logger.Info(string.Format("AccountID = {0} ", ReqDataSet[i].AccountID));
                        logger.Info(string.Format("Amount = {0} ", ReqDataSet[i].Amount));
                        logger.Info(string.Format("PayerID = {0} ", ReqDataSet[i].PayerID));

                        logger.Info("---------------------------------------------- ");
                        i++;

                    }
                  
	                
	                    logger.Info(string.Format("MerchantadditionalData = {0} ", parameter.MerchantadditionalData));
	                
	                    

	                try{
                        // This stays 0 if the conversion fails. For example, "2" gives 2, while
                        // "x" or "300" throw, the error is logged, and 0 is sent.
                        byte PrintDetail=0;

                        try{
                            PrintDetail=Convert.ToByte(parameter.PrintDetail);
                          }catch(Exception PrintExp){
	                        logger.Error(string.Format("Exception PrintDetail  = {0} ", PrintExp.Message));
                        }
                        
                        // The whole ten-slot array is passed, including any slots that were never
                        // filled.
                        objres=objSrv.MultiPayment( parameter.PcID.Trim(),
	                                                     parameter.TotalAmount.Trim(),
	                                                     ReqDataSet,
                                                         PrintDetail ,
	                                                     parameter.MerchantMsg ,
	                                                     parameter.MerchantadditionalData);

	                   }
	                catch(Exception Excep)
	                {
	                    logger.Error(string.Format("Exception  = {0} ", Excep.Message));
	                }
	                
	                break;	                
                                
	            case (int)Services.eServiceCode.BILL_PAYMENT:
	                    logger.Info("***  Call Bill_Payment Function ..");
	                    logger.Info(string.Format("PC_ID = {0} ", parameter.PcID));
	                    logger.Info(string.Format("BillID = {0} ", parameter.BillID));
	                    logger.Info(string.Format("PayID = {0} ", parameter.PayID));
	                    logger.Info(string.Format("MerchantMsg = {0} ", parameter.MerchantMsg));                        
	                    logger.Info(string.Format("MerchantadditionalData = {0} ", parameter.MerchantadditionalData));
	                   

	                try{
	                    // BillID and PayID get no default earlier. If either is null, Trim throws
	                    // here, the error is logged, and the new Result is returned.
	                    objres=objSrv.Bill_Payment( parameter.PcID.Trim(),
	                                                 parameter.BillID.Trim(),
	                                                 parameter.PayID.Trim(),
	                                                 parameter.MerchantMsg ,
	                                                 parameter.MerchantadditionalData);
	                  }
	                catch(Exception Excep)
	                {
	                    logger.Error(string.Format("Exception : {0} ", Excep.Message));
	                }
	                
	                break;

                case (int)Services.eServiceCode.RALNOTIA_RESELLER_CHARGE:
	                    logger.Info("***  Call Charge_Gishe_Ralnotia Function ..");
	                    logger.Info(string.Format("PC_ID = {0} ", parameter.PcID));
	                    logger.Info(string.Format("CardType = {0} ", parameter.CardType));
	                    logger.Info(string.Format("Amount = {0} ", parameter.Amount));
	                    logger.Info(string.Format("PayerId = {0} ", parameter.PayerId));
	                    logger.Info(string.Format("AccountID = {0} ", parameter.AccountID));
	                    logger.Info(string.Format("MerchantMsg = {0} ", parameter.MerchantMsg));	                    
	                    logger.Info(string.Format("MerchantadditionalData = {0} ", parameter.MerchantadditionalData));
	                    

	                try{
	                    // This case and the EVC case below make the same call and write the same
	                    // log lines. The only difference is the second argument, "0" here and "1"
	                    // there.
	                    objres=objSrv.RalnotiaResellerCharge(parameter.PcID.Trim(),
	                                                          "0",
	                                                         parameter.Amount.Trim(),
	                                                         parameter.PayerId.Trim(),
	                                                         parameter.AccountID.Trim(),
	                                                         parameter.MerchantMsg,
	                                                         parameter.MerchantadditionalData);

	                   }
	                catch(Exception Excep)
	                {
	                    logger.Error(string.Format("Exception : {0} ", Excep.Message));
	                }
	                
	              break;

                case (int)Services.eServiceCode.RALNOTIA_RESELLER_CHARGE_EVC:

                        logger.Info("***  Call Charge_Gishe_Ralnotia Function ..");
                        logger.Info(string.Format("PC_ID = {0} ", parameter.PcID));
                        logger.Info(string.Format("CardType = {0} ", parameter.CardType));
	                    logger.Info(string.Format("Amount = {0} ", parameter.Amount));
	                    logger.Info(string.Format("PayerId = {0} ", parameter.PayerId));
	                    logger.Info(string.Format("AccountID = {0} ", parameter.AccountID));
	                    logger.Info(string.Format("MerchantMsg = {0} ", parameter.MerchantMsg));	                    
	                    logger.Info(string.Format("MerchantadditionalData = {0} ", parameter.MerchantadditionalData));
	                    

	                try{
	                    objres=objSrv.RalnotiaResellerCharge(parameter.PcID.Trim(),
	                                                          "1",
	                                                         parameter.Amount.Trim(),
	                                                         parameter.PayerId.Trim(),
	                                                         parameter.AccountID.Trim(),
	                                                         parameter.MerchantMsg,
	                                                         parameter.MerchantadditionalData);

	                   }
	                catch(Exception Excep)
	                {
	                    logger.Error(string.Format("Exception : {0} ", Excep.Message));
	                }
	                
	              break;

	              // This works like SALE but calls RalnotiaCitizenCharge. AccountID is neither
	              // logged nor passed.
	              case (int)Services.eServiceCode.RALNOTIA_CITIZEN_CHARGE:
	                    logger.Info("***  Call Charge_Ralnotia Function ..");
	                    logger.Info(string.Format("PC_ID = {0} ", parameter.PcID));
	                    logger.Info(string.Format("Amount = {0} ", parameter.Amount));
	                    logger.Info(string.Format("PayerId = {0} ", parameter.PayerId));
	                    logger.Info(string.Format("MerchantMsg = {0} ", parameter.MerchantMsg));	                    
	                    logger.Info(string.Format("MerchantadditionalData = {0} ", parameter.MerchantadditionalData));
	                    

	                try{
	                    objres=objSrv.RalnotiaCitizenCharge(parameter.PcID.Trim(),
	                                                         parameter.Amount.Trim(),
	                                                         parameter.PayerId.Trim(),
	                                                         parameter.MerchantMsg,
	                                                         parameter.MerchantadditionalData);

	                   }
	                catch(Exception Excep)
	                {
	                    logger.Error(string.Format("Exception : {0} ", Excep.Message));
	                }
	                
	              break;

	              case (int)Services.eServiceCode.PRINT_QRCODE:
	                    logger.Info("**  Call Print QRCode ..");
                        logger.Info(string.Format("PC_ID = {0} ", parameter.PcID));
	                    logger.Info(string.Format("QRCode String = {0} ", parameter.QRCode));
	                    logger.Info(string.Format("MerchantMsg = {0} ", parameter.MerchantMsg));	                    
	                    logger.Info(string.Format("MerchantadditionalData = {0} ", parameter.MerchantadditionalData));
	                    

	                    try{
	                    // A null QRCode makes Trim throw. The exception is caught below, and the
	                    // new Result is returned.
	                    objres=objSrv.PrintQRCode(parameter.PcID.Trim(),
                                                parameter.QRCode.Trim(),
	                                            parameter.MerchantMsg,
	                                            parameter.MerchantadditionalData);

	                   }
	                catch(Exception Excep)
	                {
	                    logger.Error(string.Format("Exception : {0} ", Excep.Message));
	                }
	            break;		              
	        }
	        
	        // The Result is logged as indented JSON here. The listener serializes it again,
	        // separately, for the socket reply.
	        logger.Info(string.Format("Response = {0} ", JsonConvert.SerializeObject(objres, Formatting.Indented)));
	        
	        return objres;
	    }

}
