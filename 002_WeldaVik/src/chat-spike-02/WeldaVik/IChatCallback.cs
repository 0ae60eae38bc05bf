/*
 * Declares the one-way calls the service makes back to each joined client: a chat message, a user
 * entering a tab, and a user leaving.
 */
using System.ServiceModel;

namespace WeldaVik
{
  interface IChatCallback
  {
    [OperationContract(IsOneWay = true)]
    void Receive(DraneTor.UserTabInfo sender, DraneTor.UserConversationInfo message);

    [OperationContract(IsOneWay = true)]
    void UserEnter(DraneTor.UserTabInfo userTab);

    [OperationContract(IsOneWay=true)]
    void UserLeave(DraneTor.UserTabInfo userTab);
  }
}
