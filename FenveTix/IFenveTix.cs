/*
 * Declares what the TLV parser offers callers: parsing a raw buffer into entries, looking up a
 * value by hex tag string, and fetching specific fields, with isMSRFallBack reducing one tag to a
 * flag.
 */
using System;
using System.Collections.Generic;

namespace NSFenveTix
{
    interface IFenveTix
    {
        List<TLVClass> parseTLVData(byte[] EMVRawBytes);
        byte[] getValueForTag(string sTag);
        byte[] getEMVSREDBytes();
        byte[] getDeviceSerial();
        byte[] getCardType();
        //Encryption
        byte[] getKSN();
        byte[] getTransactionDataEncryptionType();
        byte[] getNumberOfPaddedBytes();
        //End
        byte[] getTransactionStatus();

        byte[] getMerchantData();
        byte[] getIssuerAuthenticationData();
        byte[] getIssuerScript1();
        byte[] getIssuerScript2();

        Boolean isMSRFallBack();
    }
}
