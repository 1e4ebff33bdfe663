/*
 * Sends requests that each have one bad field or setting straight to Utility.RunServiceOnPos. Each
 * test checks the return code and that PosTerminal.LastRequest stays null, which shows the
 * terminal was never contacted. Each row pairs a JSON request with its expected code and an
 * optional action that changes the settings first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonCode;
using CommonCode.POS_PC;
using Xunit;

/// <summary>Requests that are refused before the terminal is asked.</summary>
[Collection("service")]
public class RuleTests
{
    readonly ServiceFixture service;

    public RuleTests(ServiceFixture fixture)
    {
        service = fixture;
        service.UseTcp();
    }

    /// <summary>
    /// The settings action may be null, and then the test changes no settings.
    /// </summary>
    static object[] Row(string json, Result.return_codes expected, Action<Registery> settings = null)
    {
        return new object[] { json, expected, settings };
    }

    static string Entries(int count)
    {
        // Each entry has account 1 and amount 10, so n entries add up to 10 times n.
        return string.Join(",", Enumerable.Repeat("{\"AccountID\":\"1\",\"Amount\":\"10\"}", count));
    }

    public static IEnumerable<object[]> Refused()
    {
        yield return Row("{\"ServiceCode\":\"1\",\"Amount\":\"\"}", Result.return_codes.ERR_PC_INVALID_AMOUNT);
        // "000" has only zeros, which a required amount refuses.
        yield return Row("{\"ServiceCode\":\"7\",\"Amount\":\"000\"}", Result.return_codes.ERR_PC_INVALID_AMOUNT);
        yield return Row("{\"ServiceCode\":\"1\",\"Amount\":\"10\",\"PayerId\":\"12x\"}", Result.return_codes.ERR_PC_INVALID_INPUT_PAYERID);
        yield return Row("{\"ServiceCode\":\"4\",\"BillID\":\"12-3\",\"PayID\":\"1\"}", Result.return_codes.ERR_PC_INVALID_INPUT_BILLID);
        yield return Row("{\"ServiceCode\":\"4\",\"BillID\":\"123\",\"PayID\":\"\"}", Result.return_codes.ERR_PC_INVALID_INPUT_PAYID);
        // A payment without AccountID fails, because that operation requires the account.
        yield return Row("{\"ServiceCode\":\"2\",\"Amount\":\"10\"}", Result.return_codes.ERR_PC_INVALID_INPUT_ACCOUNTID);
        yield return Row("{\"ServiceCode\":\"1\",\"Amount\":\"10\",\"MerchantMsg\":\"" + new string('m', 201) + "\"}", Result.return_codes.ERR_PC_INVALID_INPUT_MERCHANT_MESSAGE);
        yield return Row("{\"ServiceCode\":\"2\",\"Amount\":\"10\",\"AccountID\":\"1\",\"MerchantadditionalData\":\"" + new string('d', 501) + "\"}", Result.return_codes.ERR_PC_INVALID_INPUT_MERCHANT_FIELD);
        yield return Row("{\"ServiceCode\":\"3\",\"TotalAmount\":\"10\",\"RequestList\":[]}", Result.return_codes.ERR_PC_INVALID_INPUT_MULTI_PAYMENT_REQUEST_LIST);
        // An entry with an amount but no account is counted and fails the required account check.
        yield return Row("{\"ServiceCode\":\"3\",\"TotalAmount\":\"10\",\"RequestList\":[{\"Amount\":\"10\"}]}", Result.return_codes.ERR_PC_INVALID_INPUT_MULTI_PAYMENT_REQUEST_LIST);
        // Eleven valid entries whose amounts match the total are still expected to be refused with
        // the list code.
        yield return Row("{\"ServiceCode\":\"3\",\"TotalAmount\":\"110\",\"RequestList\":[" + Entries(11) + "]}", Result.return_codes.ERR_PC_INVALID_INPUT_MULTI_PAYMENT_REQUEST_LIST);
        // The two entries add up to 20, not 25.
        yield return Row("{\"ServiceCode\":\"3\",\"TotalAmount\":\"25\",\"RequestList\":[" + Entries(2) + "]}", Result.return_codes.ERR_PC_INVALID_INPUT_MULTI_PAYMENT_AMOUNT);
        // A 1000-byte QR value does not fit the 3-digit field length, so framing fails.
        yield return Row("{\"ServiceCode\":\"8\",\"QRCode\":\"" + new string('q', 1000) + "\"}", Result.return_codes.ERR_PC_PREPARE_TLV_MSG_FAILED);
        yield return Row("{\"ServiceCode\":\"1\",\"Amount\":\"10\"}", Result.return_codes.ERR_PC_INVALID_POSPC_COMMUNICATION_TYPE, s => s.Set_CommunicationType("USB"));
        yield return Row("{\"ServiceCode\":\"1\",\"Amount\":\"10\"}", Result.return_codes.ERR_PC_INVALID_INPUT_PORTNAME, s => { s.Set_CommunicationType("SERIAL"); s.Set_PC_PORT_Name(""); });
        // A port name that does not exist fails at open, before anything is written.
        yield return Row("{\"ServiceCode\":\"1\",\"Amount\":\"10\"}", Result.return_codes.ERR_PC_PORT_OPEN_FAILED, s => { s.Set_CommunicationType("SERIAL"); s.Set_PC_PORT_Name("/dev/no-such-port"); });
        yield return Row("{\"ServiceCode\":\"1\",\"Amount\":\"10\"}", Result.return_codes.ERR_PC_INVALID_INPUT_TCP_SOCKET_PORT, s => s.Set_POS_TCP_PORT(0));
        // Under TCP a zero timeout gives the socket timeout code.
        yield return Row("{\"ServiceCode\":\"1\",\"Amount\":\"10\"}", Result.return_codes.ERR_PC_INVALID_INPUT_TCP_SOCKET_RECEIVED_TIMEOUT, s => s.Set_PC_PORT_ReadTimeout(0));
    }

    [Theory]
    [MemberData(nameof(Refused))]
    public void ABadFieldOrSettingGetsItsCodeAndTheTerminalIsNotAsked(string json, Result.return_codes expected, Action<Registery> settings)
    {
        if (settings != null)
            settings(service.Settings);
        // Cleared first, so a non-null value after the call could only come from this request.
        PosTerminal.LastRequest = null;
        Assert.Equal((int)expected, Utility.RunServiceOnPos(json).ReturnCode);
        Assert.Null(PosTerminal.LastRequest);
    }
}
