/*
 * Declares the WCF contract for reading and updating claims. Every operation except GetVersion
 * takes a username and password. A claim is named by its file number and reopen count, and claim
 * data travels as DataSets.
 */
using System.Data;

namespace CATOrganizerSvcLib
{
    [System.ServiceModel.ServiceContract()]
    public interface ICATOrganizerService
    {
        [System.ServiceModel.OperationContract()]
        int GetVersion();

        [System.ServiceModel.OperationContract()]
        DataSet GetOpenClaimList(string Username, string Password);

        [System.ServiceModel.OperationContract()]
        DataSet GetClaim(string Username, string Password, string FileNumber, int ReopenCount);

        [System.ServiceModel.OperationContract()]
        ClosedStatus GetClosedStatus(string Username, string Password, string FileNumber, int ReopenCount);

        /// <summary>
        /// The DataSet carries the changed claim fields and activity rows; the bool result reports
        /// whether the update was accepted.
        /// </summary>
        [System.ServiceModel.OperationContract()]
        bool Update(string Username, string Password, string FileNumber, int ReopenCount, DataSet dsUpdates);
    }
}
