/*
 * Wraps the Kii Cloud SDK behind static methods for user accounts, groups, bucket objects and
 * their bodies, push subscriptions to buckets and topics, and topic messages. A typical public
 * method builds the SDK object, starts an asynchronous SDK call and passes one of the static
 * callback delegates defined near the top. That delegate either hands the exception to
 * DetailedError or raises the matching static event with the result. DetailedError sorts the
 * exception into a TypeOfError and raises OnGotError with the ActionName of the failed call, so
 * listeners match errors to requests by that pair. Many methods act on KiiUser.CurrentUser and
 * need a logged-in user first, and a later group of methods chains several SDK calls in nested
 * lambdas that only log or ignore failures.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using KiiCorp.Cloud.Storage;
using UnityEngine;

/// <summary>
/// Every member is static, so callers use the class without an instance; deriving from
/// MonoBehaviour lets it sit on a scene object, and RetryLater returns an IEnumerator that a
/// MonoBehaviour runs with StartCoroutine.
/// </summary>
public class KiiHelper : MonoBehaviour
{

  /// <summary>
  /// The categories DetailedError reports through OnGotError: TIMEOUT and NETWORK_ERROR split a
  /// NetworkException by whether its inner exception is a TimeoutException, CONFLICT_EXCEPTION and
  /// CLOUD_EXCEPTION follow those exception types, and UNEXPECTED_EXCEPTION covers anything else.
  /// </summary>
  public enum TypeOfError
  {
    TIMEOUT,
    NETWORK_ERROR,
    UNEXPECTED_EXCEPTION,
    CLOUD_EXCEPTION,
    CONFLICT_EXCEPTION
  }

  /// <summary>
  /// Tags passed to DetailedError so an OnGotError listener knows which request failed. Some tags
  /// are shared: CREATE_GROUP comes from both normal and custom-ID group creation, and FIND_USER
  /// from the find methods, the retrieve-by-URI and by-ID methods and the user lookups before
  /// sending a topic message.
  /// </summary>
  public enum ActionName
  {
    SIGNUP,
    LOGIN,
    CHANGE_PASS,
    RESET_PASS,
    RESET_PASS_PIN,
    DELETE_USER,
    CHANGE_USER_FIELDS,
    CHANGE_CUSTOM_FIELDS,
    FIND_USER,
    CREATE_GROUP,
    RETRIEVE_GROUP,
    DELETE_GROUP,
    CHANGE_GROUP_NAME,
    LIST_USER_GROUPS,
    LIST_OWNER_GROUPS,
    LIST_GROUP_MEMBERS,
    GET_GROUP_OWNER,
    ADD_MEMBER_TO_GROUP,
    REMOVE_MEMBER_FROM_GROUP,
    CREATE_OBJECT_IN_APPBUCKET,
    CREATE_OBJECT_IN_GROUPBUCKET,
    CREATE_OBJECT_IN_USERBUCKET,
    RETRIEVE_FROM_BUCKET,
    UPLOAD_BODY,
    DOWNLOAD_BODY,
    DELETE_BODY,
    PUBLISH_OBJECT,
    SUBSCRIBE_BUCKET,
    CHECK_BUCKET_SUBSCRIPTION,
    UNSUBSCRIBE_BUCKET,
    CREATE_USER_TOPIC,
    CREATE_GROUP_TOPIC,
    GET_APP_TOPICS,
    GET_GROUP_TOPICS,
    GET_USER_TOPICS,
    DELETE_TOPIC,
    CHECK_TOPIC_EXISTS,
    SUBSCRIBE_TOPIC,
    CHECK_TOPIC_SUBSCRIPTION,
    UNSUBSCRIBE_TOPIC,
    GRANT_SUBSCRIPTION_TO_TOPIC,
    GRANT_SEND_MESSAGE_TO_TOPIC
  }

  /// <summary>
  /// Chooses which retrieve event RetrieveObjectsFromBucket raises; only the APPLICATION event also
  /// carries the bucket name.
  /// </summary>
  public enum TypeOfBucket
  {
    APPLICATION,
    GROUP,
    USER
  }


  #region functionsHead

  //************************************ USER ACTIONS ************************************
  /// <summary>
  /// This function is called when the user signup is success
  /// </summary>
  public static event Action<KiiUser> OnUserSigned;

  /// <summary>
  /// This function is called when the user login success
  /// </summary>
  public static event Action<KiiUser> OnUserLogged;

  /// <summary>
  /// This function is called when the user change pass success
  /// </summary>
  public static event Action OnPasswordChanged;

  /// <summary>
  /// This function is called when the user reset pass success
  /// </summary>
  public static event Action OnPasswordReset;

  /// <summary>
  /// This function is called when the user reset pass with pin success
  /// </summary>
  public static event Action OnPasswordPinReset;

  /// <summary>
  /// This function is called when the user is deleted success
  /// </summary>
  public static event Action OnUserDeleted;

  /// <summary>
  /// This function is called when the user change the fields success
  /// </summary>
  public static event Action<KiiUser> OnUserFieldsChanged;

  /// <summary>
  /// This function is called when the user change the custom fields success
  /// </summary>
  public static event Action<KiiUser> OnCustomFieldsChanged;

  /// <summary>
  /// This function is called when the user is found (it can be used also in the StartScene to check if is already logged)
  /// </summary>
  public static event Action<KiiUser> OnUserFound;


  ///************************************ GROUP ACTIONS ************************************
  /// <summary>
  /// This function is called when the group is created success
  /// </summary>
  public static event Action<KiiGroup> OnGroupCreated;

  /// <summary>
  /// This function is called when the group is retrieved success
  /// </summary>
  public static event Action<KiiGroup> OnGroupRetrieved;

  /// <summary>
  /// This function is called when the group is deleted success
  /// </summary>
  public static event Action OnGroupDeleted;

  /// <summary>
  /// This function is called when the group name is changed success
  /// </summary>
  public static event Action<KiiGroup> OnGroupNameChanged;

  /// <summary>
  /// This function is called when the list of groups from user is listed
  /// </summary>
  public static event Action<IList<KiiGroup>> OnUserGroupsListed;

  /// <summary>
  /// This function is called when the list of groups from owner is listed
  /// </summary>
  public static event Action<IList<KiiGroup>> OnOwnerGroupsListed;

  /// <summary>
  /// This function is called when the list of members in a group are listed
  /// </summary>
  public static event Action<IList<KiiUser>> OnGroupMembersListed;


  /// <summary>
  /// This function is called when the owner of a group is retrieved
  /// </summary>
  public static event Action<KiiUser> OnGroupOwnerListed;

  /// <summary>
  /// This function is called when a member is added to the group
  /// </summary>
  public static event Action<KiiGroup> OnMemberAddedToGroup;

  /// <summary>
  /// This function is called when a member is removed from the group
  /// </summary>
  public static event Action<KiiGroup> OnMemberRemovedFromGroup;


  ///************************************ OBJECT ACTIONS ************************************
  /// <summary>
  /// This function is called when a object is created in bucket of type APP
  /// </summary>
  public static event Action<KiiObject> OnObjectCreatedInAppBucket;

  /// <summary>
  /// This function is called when an object is created in bucket of type GROUP
  /// </summary>
  public static event Action<KiiObject> OnObjectCreatedInGroupBucket;

  /// <summary>
  /// This function is called when an object is created in bucket of type USER
  /// </summary>
  public static event Action<KiiObject> OnObjectCreatedInUserBucket;

  /// <summary>
  /// This function is called when objects are retrieved from a bucket of type APP
  /// </summary>
  public static event Action<KiiQueryResult<KiiObject>, string> OnObjectRetrievedFromAppBucket;

  /// <summary>
  /// This function is called when objects are retrieved from a bucket of type GROUP
  /// </summary>
  public static event Action<KiiQueryResult<KiiObject>> OnObjectRetrievedFromGroupBucket;

  /// <summary>
  /// This function is called when objects are retrieved from a bucket of type USER
  /// </summary>
  public static event Action<KiiQueryResult<KiiObject>> OnObjectRetrievedFromUserBucket;

  /// <summary>
  /// This function is called when an object is uploaded on KII cloud
  /// </summary>
  public static event Action<KiiObject> OnObjectUploaded;

  /// <summary>
  /// This function is called when an object is downloaded
  /// </summary>
  public static event Action<KiiObject, Stream> OnObjectDownloaded;

  /// <summary>
  /// This function is called when an object is deleted
  /// </summary>
  public static event Action<KiiObject> OnObjectDeleted;

  /// <summary>
  /// This function is called when uploading an object (shows the percentage)
  /// </summary>
  public static event Action<KiiObject, float> OnObjectUploading;

  /// <summary>
  /// This function is called when downloading an object (shows the percentage)
  /// </summary>
  public static event Action<KiiObject, float> OnObjectDownloading;

  /// <summary>
  /// This function is called when an object is published (use this url to dowload it from anywhere)
  /// </summary>
  public static event Action<KiiObject, string> OnObjectPublished;


  ///************************************ PUSH NOTIFICATION ACTIONS ************************************
  /// <summary>
  /// This function is called when user successfully subscribed to bucket
  /// </summary>
  public static event Action OnBucketSubscribed;

  /// <summary>
  /// This function is called when user succcessfully unsubscribed from bucket
  /// </summary>
  public static event Action OnBucketUnsubscribed;

  /// <summary>
  /// This function is called when check subscription to bucket is done
  /// </summary>
  public static event Action<bool> OnBucketSubscriptionChecked;

  /// <summary>
  /// This function is called when a topic of group is created
  /// </summary>
  public static event Action<KiiTopic> OnGroupTopicCreated;

  /// <summary>
  /// This function is called when a topic of user is created
  /// </summary>
  public static event Action<KiiTopic> OnUserTopicCreated;

  /// <summary>
  /// This function is called when the topic list of the app is obtained
  /// </summary>
  public static event Action<KiiListResult<KiiTopic>> OnAppTopicListObtained;

  /// <summary>
  /// This function is called when the topic list of the group is obtained
  /// </summary>
  public static event Action<KiiListResult<KiiTopic>> OnGroupTopicListObtained;

  /// <summary>
  /// This function is called when the topic list of the user is obtained
  /// </summary>
  public static event Action<KiiListResult<KiiTopic>> OnUserTopicListObtained;

  /// <summary>
  /// This function is called when a topic has been deleted
  /// </summary>
  public static event Action OnTopicDeleted;

  /// <summary>
  /// This function is called when the check of existance a topic has been done
  /// </summary>
  public static event Action<bool> OnTopicExistChecked;

  /// <summary>
  /// This function is called when a device of user is subscribed to topic
  /// </summary>
  public static event Action OnTopicSubscribed;

  /// <summary>
  /// This function is called when a device of user is checked if it is subscribed to topic
  /// </summary>
  public static event Action<bool> OnTopicSubscriptionChecked;

  /// <summary>
  /// This function is called when a device of user is unsubscribed to topic
  /// </summary>
  public static event Action OnTopicUnsubscribed;

  /// <summary>
  /// This function is called when there is error
  /// </summary>
  public static event Action<TypeOfError, ActionName> OnGotError;


  #endregion
  #region Pop-Ups
  //--------------------------user callbak   
  static KiiUserCallback userSigned = delegate (KiiUser registeredUser, Exception e)
  {

    // Most callbacks in this region share this shape: a non-null exception goes to DetailedError
    // with the call's tag and stops there, otherwise the event is raised with the SDK's result.
    if (e != null)
    {
      DetailedError(e, ActionName.SIGNUP);
      return;
    }
    // The null test raises the event only when something has subscribed, since invoking an event
    // with no handlers would throw a NullReferenceException.
    if (OnUserSigned != null)
      OnUserSigned(registeredUser);
  };

  /// <summary>
  /// Shared by Login and LoginWithToken, so an OnUserLogged listener cannot tell which of the two
  /// started the login.
  /// </summary>
  static KiiUserCallback userLogged = delegate (KiiUser user, Exception e)
  {
    if (e != null)
    {

      DetailedError(e, ActionName.LOGIN);
      return;
    }
    if (OnUserLogged != null)
      OnUserLogged(user);
  };

  /// <summary>
  /// KiiCallback carries only an exception, so a successful password change reaches listeners as a
  /// bare OnPasswordChanged with no data.
  /// </summary>
  static KiiCallback passwordChanged = delegate (Exception e)
  {
    if (e != null)
    {
      DetailedError(e, ActionName.CHANGE_PASS);
      return;
    }
    if (OnPasswordChanged != null)
      OnPasswordChanged();
  };

  static KiiCallback passwordReset = delegate (Exception e)
  {
    if (e != null)
    {
      DetailedError(e, ActionName.RESET_PASS);
      return;
    }
    if (OnPasswordReset != null)
      OnPasswordReset();
  };

  /// <summary>
  /// Completes the PIN reset flow from CompletePinResetPassword; its failures carry RESET_PASS_PIN,
  /// separate from RESET_PASS, so a listener can tell the two reset steps apart.
  /// </summary>
  static KiiCallback passwordPinReset = delegate (Exception e)
  {
    if (e != null)
    {

      DetailedError(e, ActionName.RESET_PASS_PIN);
      return;
    }
    if (OnPasswordPinReset != null)
      OnPasswordPinReset();
  };

  static KiiCallback userDeleted = delegate (Exception e)
  {
    if (e != null)
    {
      DetailedError(e, ActionName.DELETE_USER);
      return;
    }
    if (OnUserDeleted != null)
      OnUserDeleted();
  };

  /// <summary>
  /// Both this and customFieldsChanged answer a KiiUser.Update call; they differ only in tag and
  /// event, which is how ChangeFields and CustomFields results reach different listeners.
  /// </summary>
  static KiiUserCallback userFieldsChanged = delegate (KiiUser user, Exception e)
  {
    if (e != null)
    {
      DetailedError(e, ActionName.CHANGE_USER_FIELDS);
      return;
    }
    if (OnUserFieldsChanged != null)
      OnUserFieldsChanged(user);
  };

  static KiiUserCallback customFieldsChanged = delegate (KiiUser user, Exception e)
  {
    if (e != null)
    {
      DetailedError(e, ActionName.CHANGE_CUSTOM_FIELDS);
      return;
    }
    if (OnCustomFieldsChanged != null)
      OnCustomFieldsChanged(user);
  };

  /// <summary>
  /// Used by the three FindUserBy methods; RetrieveUserWithUri and RetrieveUserWithID use inline
  /// copies of this body that raise the same OnUserFound event.
  /// </summary>
  static KiiUserCallback userFound = delegate (KiiUser foundUser, Exception e)
  {
    if (e != null)
    {
      DetailedError(e, ActionName.FIND_USER);

      return;
    }
    if (OnUserFound != null)
      OnUserFound(foundUser);
  };

  //--------------------------group callback

  static KiiGroupCallback groupCreated = delegate (KiiGroup savedGroup, Exception e)
  {
    if (e != null)
    {
      DetailedError(e, ActionName.CREATE_GROUP);
      return;
    }
    if (OnGroupCreated != null)
      OnGroupCreated(savedGroup);
  };

  /// <summary>
  /// Callback for RegisterGroupWithID; it reports under CREATE_GROUP and raises OnGroupCreated
  /// exactly like groupCreated, so listeners see custom-ID and normal creation as the same event.
  /// </summary>
  static KiiGenericsCallback<KiiGroup> groupRegistered = delegate (KiiGroup group, Exception e)
  {
    if (e != null)
    {
      DetailedError(e, ActionName.CREATE_GROUP);
      return;
    }
    if (OnGroupCreated != null)
      OnGroupCreated(group);
  };

  /// <summary>
  /// Used by both RetrieveGroup overloads, so the event carries the group as the server returned it
  /// after Refresh.
  /// </summary>
  static KiiGroupCallback groupRetrieved = delegate (KiiGroup refreshedGroup, Exception e)
  {
    if (e != null)
    {
      DetailedError(e, ActionName.RETRIEVE_GROUP);
      return;
    }
    if (OnGroupRetrieved != null)
      OnGroupRetrieved(refreshedGroup);
  };

  /// <summary>
  /// The deleted group arrives as a parameter but OnGroupDeleted takes no arguments, so listeners
  /// must remember which group they asked to delete.
  /// </summary>
  static KiiGroupCallback groupDeleted = delegate (KiiGroup deletedGroup, Exception e)
  {
    if (e != null)
    {
      DetailedError(e, ActionName.DELETE_GROUP);
      return;
    }
    if (OnGroupDeleted != null)
      OnGroupDeleted();
  };

  static KiiGroupCallback groupNameChanged = delegate (KiiGroup savedGroup, Exception e)
  {
    if (e != null)
    {
      DetailedError(e, ActionName.CHANGE_GROUP_NAME);
      return;
    }
    if (OnGroupNameChanged != null)
      OnGroupNameChanged(savedGroup);
  };

  /// <summary>
  /// Logs on both paths. On success the event is raised only when the list is not null and someone
  /// has subscribed; a null list with no exception raises neither OnUserGroupsListed nor
  /// OnGotError.
  /// </summary>
  static KiiGroupListCallback groupsListed = delegate (IList<KiiGroup> groups, Exception e)
  {
    if (e != null)
    {
      Debug.Log("METEO XXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXX Exception ListGroupsFromUser MemberOfGroups ");
      DetailedError(e, ActionName.LIST_USER_GROUPS);
      return;
    }
    if (OnUserGroupsListed != null && groups != null)
    {
      Debug.Log("METEO XXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXX OnUserGroupsListed && groups not null " + OnUserGroupsListed + " Count = " + groups.Count);
      OnUserGroupsListed(groups);
    }
  };

  /// <summary>
  /// Same as groupsListed without the logging: errors carry LIST_OWNER_GROUPS and a null list
  /// raises nothing.
  /// </summary>
  static KiiGroupListCallback ownerGroupsListed = delegate (IList<KiiGroup> groups, Exception e)
  {
    if (e != null)
    {

      DetailedError(e, ActionName.LIST_OWNER_GROUPS);
      return;
    }
    if (OnOwnerGroupsListed != null && groups != null)
      OnOwnerGroupsListed(groups);
  };

  /// <summary>
  /// Unlike the two group-list callbacks, this one raises its event without checking the list for
  /// null.
  /// </summary>
  static KiiUserListCallback groupMembersListed = delegate (IList<KiiUser> members, Exception e)
  {
    if (e != null)
    {
      DetailedError(e, ActionName.LIST_GROUP_MEMBERS);
      return;
    }
    if (OnGroupMembersListed != null)
      OnGroupMembersListed(members);
  };

  /// <summary>
  /// Called after GetGroupOwner refreshes the owner reference, so OnGroupOwnerListed receives the
  /// owner with its fields loaded.
  /// </summary>
  static KiiUserCallback groupOwnerListed = delegate (KiiUser refreshedUser, Exception e)
  {
    if (e != null)
    {
      DetailedError(e, ActionName.GET_GROUP_OWNER);
      return;
    }
    if (OnGroupOwnerListed != null)
      OnGroupOwnerListed(refreshedUser);
  };

  /// <summary>
  /// Used only by AddMemberToGroup; the saved group passed to OnMemberAddedToGroup holds the
  /// membership as sent by that Save.
  /// </summary>
  static KiiGroupCallback groupMemberChanged = delegate (KiiGroup savedGroup, Exception e)
  {
    if (e != null)
    {
      DetailedError(e, ActionName.ADD_MEMBER_TO_GROUP);
      return;
    }
    if (OnMemberAddedToGroup != null)
      OnMemberAddedToGroup(savedGroup);
  };

  /// <summary>
  /// Counterpart of groupMemberChanged for RemoveMemberFromGroup, with its own tag and event so add
  /// and remove results stay separate.
  /// </summary>
  static KiiGroupCallback groupMemberRemoved = delegate (KiiGroup savedGroup, Exception e)
  {
    if (e != null)
    {
      DetailedError(e, ActionName.REMOVE_MEMBER_FROM_GROUP);
      return;
    }
    if (OnMemberRemovedFromGroup != null)
      OnMemberRemovedFromGroup(savedGroup);
  };



  //--------------------------object callback
  static KiiObjectCallback objectCreated = delegate (KiiObject savedObj, Exception e)
  {
    // The three object-creation callbacks differ only in tag and event, which is how a listener
    // tells app, group and user bucket saves apart.
    if (e != null)
    {

      DetailedError(e, ActionName.CREATE_OBJECT_IN_APPBUCKET);
      return;
    }
    if (OnObjectCreatedInAppBucket != null)
      OnObjectCreatedInAppBucket(savedObj);
  };

  static KiiObjectCallback objectCreatedInGroupBucket = delegate (KiiObject savedObj, Exception e)
  {
    if (e != null)
    {
      DetailedError(e, ActionName.CREATE_OBJECT_IN_GROUPBUCKET);
      return;
    }
    if (OnObjectCreatedInGroupBucket != null)
      OnObjectCreatedInGroupBucket(savedObj);
  };

  static KiiObjectCallback objectCreatedInUserBucket = delegate (KiiObject savedObj, Exception e)
  {
    if (e != null)
    {
      DetailedError(e, ActionName.CREATE_OBJECT_IN_USERBUCKET);
      return;
    }
    if (OnObjectCreatedInUserBucket != null)
      OnObjectCreatedInUserBucket(savedObj);
  };


  //--------------------------push notification callback
  static KiiSubscriptionCallback bucketSubscribed = delegate (KiiSubscribable target, Exception e)
  {
    // Bucket and topic subscription callbacks receive the subscribed target, but the events raised
    // from them carry no arguments.
    if (e != null)
    {
      DetailedError(e, ActionName.SUBSCRIBE_BUCKET);
      return;
    }
    if (OnBucketSubscribed != null)
      OnBucketSubscribed();
  };

  /// <summary>
  /// Drops the target and forwards only the bool, so a listener checking several buckets at once
  /// cannot tell which answer belongs to which bucket.
  /// </summary>
  static KiiCheckSubscriptionCallback bucketSubscriptionChecked = delegate (KiiSubscribable target, bool isSubscribed, Exception e)
  {
    if (e != null)
    {
      DetailedError(e, ActionName.CHECK_BUCKET_SUBSCRIPTION);
      return;
    }
    if (OnBucketSubscriptionChecked != null)
      OnBucketSubscriptionChecked(isSubscribed);
  };

  /// <summary>
  /// Raised after UnsubscribeFromBucket and its app, group and user wrappers.
  /// </summary>
  static KiiSubscriptionCallback bucketUnsubscribed = delegate (KiiSubscribable target, Exception e)
  {
    if (e != null)
    {
      DetailedError(e, ActionName.UNSUBSCRIBE_BUCKET);
      return;
    }
    if (OnBucketUnsubscribed != null)
      OnBucketUnsubscribed();
  };

  /// <summary>
  /// Group and user topic creation use separate callbacks so the saved KiiTopic reaches
  /// OnGroupTopicCreated or OnUserTopicCreated by scope.
  /// </summary>
  static KiiTopicCallback groupTopicCreated = delegate (KiiTopic target, Exception e)
  {
    if (e != null)
    {
      DetailedError(e, ActionName.CREATE_GROUP_TOPIC);
      return;
    }
    if (OnGroupTopicCreated != null)
      OnGroupTopicCreated(target);
  };

  static KiiTopicCallback userTopicCreated = delegate (KiiTopic target, Exception e)
  {
    if (e != null)
    {
      DetailedError(e, ActionName.CREATE_USER_TOPIC);
      return;
    }
    if (OnUserTopicCreated != null)
      OnUserTopicCreated(target);
  };

  /// <summary>
  /// The three topic-list callbacks pass the whole KiiListResult to their events, leaving any
  /// further pages to the listener.
  /// </summary>
  static KiiGenericsCallback<KiiListResult<KiiTopic>> appTopicList = delegate (KiiListResult<KiiTopic> result, Exception e)
  {
    if (e != null)
    {
      DetailedError(e, ActionName.GET_APP_TOPICS);
      return;
    }
    if (OnAppTopicListObtained != null)
      OnAppTopicListObtained(result);
  };

  static KiiGenericsCallback<KiiListResult<KiiTopic>> groupTopicList = delegate (KiiListResult<KiiTopic> result, Exception e)
  {
    if (e != null)
    {
      DetailedError(e, ActionName.GET_GROUP_TOPICS);
      return;
    }
    if (OnGroupTopicListObtained != null)
      OnGroupTopicListObtained(result);
  };

  static KiiGenericsCallback<KiiListResult<KiiTopic>> userTopicList = delegate (KiiListResult<KiiTopic> result, Exception e)
  {
    if (e != null)
    {
      DetailedError(e, ActionName.GET_USER_TOPICS);
      return;
    }
    if (OnUserTopicListObtained != null)
      OnUserTopicListObtained(result);
  };

  /// <summary>
  /// The deleted topic is passed in but OnTopicDeleted takes no arguments.
  /// </summary>
  static KiiTopicCallback topicDeleted = delegate (KiiTopic target, Exception e)
  {
    if (e != null)
    {
      DetailedError(e, ActionName.DELETE_TOPIC);
      return;
    }
    if (OnTopicDeleted != null)
      OnTopicDeleted();
  };

  /// <summary>
  /// The SDK answers with a nullable bool, which is cast to bool before OnTopicExistChecked is
  /// raised.
  /// </summary>
  static KiiGenericsCallback<bool?> topicExists = delegate (bool? exists, Exception e)
  {
    if (e != null)
    {
      DetailedError(e, ActionName.CHECK_TOPIC_EXISTS);
      return;
    }
    if (OnTopicExistChecked != null)
      OnTopicExistChecked((bool)exists);
  };

  static KiiSubscriptionCallback topicSubscribed = delegate (KiiSubscribable target, Exception e)
  {
    if (e != null)
    {
      DetailedError(e, ActionName.SUBSCRIBE_TOPIC);
      return;
    }
    if (OnTopicSubscribed != null)
      OnTopicSubscribed();
  };


  /// <summary>
  /// Like bucketSubscriptionChecked, only the bool reaches listeners, not the topic it was checked
  /// for.
  /// </summary>
  static KiiCheckSubscriptionCallback topicSubscriptionChecked = delegate (KiiSubscribable target, bool isSubscribed, Exception e)
  {
    if (e != null)
    {
      DetailedError(e, ActionName.CHECK_TOPIC_SUBSCRIPTION);
      return;
    }
    if (OnTopicSubscriptionChecked != null)
      OnTopicSubscriptionChecked(isSubscribed);
  };

  static KiiSubscriptionCallback topicUnsubscribed = delegate (KiiSubscribable target, Exception e)
  {
    if (e != null)
    {
      DetailedError(e, ActionName.UNSUBSCRIBE_TOPIC);
      return;
    }
    if (OnTopicUnsubscribed != null)
      OnTopicUnsubscribed();
  };

  /// <summary>
  /// Has no success branch: the Grant...Subscription methods report back only through OnGotError
  /// with GRANT_SUBSCRIPTION_TO_TOPIC when the ACL save fails.
  /// </summary>
  static KiiACLCallback<KiiTopic, TopicAction> subscriptionSaved = delegate (KiiACLEntry<KiiTopic, TopicAction> savedAclEntry, Exception e)
  {
    if (e != null)
    {
      DetailedError(e, ActionName.GRANT_SUBSCRIPTION_TO_TOPIC);
      return;
    }
  };

  /// <summary>
  /// Same as subscriptionSaved for the send-message grant; a successful save raises no event.
  /// </summary>
  static KiiACLCallback<KiiTopic, TopicAction> sendMessageSaved = delegate (
      KiiACLEntry<KiiTopic, TopicAction> savedAclEntry, Exception e)
  {
    if (e != null)
    {
      DetailedError(e, ActionName.GRANT_SEND_MESSAGE_TO_TOPIC);
      return;
    }
  };

  /// <summary>
  /// Shared by the three Publish methods, so OnObjectPublished receives the URL whether or not an
  /// expiry was set.
  /// </summary>
  static KiiObjectPublishCallback publish = delegate (KiiObject publishObj, string url, Exception e)
  {
    if (e != null)
    {
      DetailedError(e, ActionName.PUBLISH_OBJECT);
      return;
    }
    if (OnObjectPublished != null)
      OnObjectPublished(publishObj, url);
  };

  /// <summary>
  /// Ends an upload started by either UploadBodyToObject overload; progress arrives separately
  /// through objectUploading.
  /// </summary>
  static KiiObjectCallback objectUploaded = delegate (KiiObject uploadedObj, Exception e)
  {
    if (e != null)
    {
      DetailedError(e, ActionName.UPLOAD_BODY);
      return;
    }
    if (OnObjectUploaded != null)
      OnObjectUploaded(uploadedObj);
  };

  /// <summary>
  /// Progress callbacks take no exception, so they only forward the object and percentage to
  /// OnObjectUploading each time the SDK reports progress.
  /// </summary>
  static KiiObjectBodyProgressPercentageCallback objectUploading = delegate (KiiObject uploadingObj, float progress)
  {
    if (OnObjectUploading != null)
      OnObjectUploading(uploadingObj, progress);
  };

  /// <summary>
  /// Closes the stream passed to DownloadBody on both paths. On success it closes it after
  /// OnObjectDownloaded handlers return, so a handler must read or copy the stream before
  /// returning.
  /// </summary>
  static KiiObjectBodyDownloadCallback objectDownloaded = delegate (KiiObject downloadedObj, Stream s, Exception e)
  {
    if (e != null)
    {
      // Closing before the error is reported releases the stream, including a file opened by
      // DownloadBodyFromObject, even when the download failed.
      s.Close();
      DetailedError(e, ActionName.DOWNLOAD_BODY);
      return;
    }
    if (OnObjectDownloaded != null)
      OnObjectDownloaded(downloadedObj, s);
    s.Close();
  };

  /// <summary>
  /// Forwards download progress to OnObjectDownloading; like objectUploading it has no error path.
  /// </summary>
  static KiiObjectBodyProgressPercentageCallback objectDownloading = delegate (KiiObject downloadingObj, float progress)
  {
    if (OnObjectDownloading != null)
      OnObjectDownloading(downloadingObj, progress);
  };

  /// <summary>
  /// Answers DeleteBody; the object whose body was removed is passed to OnObjectDeleted.
  /// </summary>
  static KiiObjectCallback objectBodyDeleted = delegate (KiiObject deletedObj, Exception e)
  {
    if (e != null)
    {
      DetailedError(e, ActionName.DELETE_BODY);
      return;
    }
    if (OnObjectDeleted != null)
      OnObjectDeleted(deletedObj);
  };

  #endregion
  //************************************ USER ACTIONS ************************************

  //************************************ USER SIGN UP ************************************

  #region UserSignUp

  public static void SignUp(string name, string email, string phone, string password)
  {
    // The builder starts from the username; email and phone are added only when not null, so an
    // empty string is not skipped and still goes to the builder.
    var kiiUserBuilder = KiiUser.BuilderWithName(name);

    if (email != null)
      kiiUserBuilder.SetEmail(email);
    if (phone != null)
      kiiUserBuilder.SetGlobalPhone(phone);

    KiiUser user = kiiUserBuilder.Build();

    // Register runs asynchronously and nothing is returned here; the outcome arrives as
    // OnUserSigned or as OnGotError with SIGNUP.
    user.Register(password, userSigned);
  }

  public static void SignUpWithEmailAndPhone(string email, string phone, string password)
  {
    // Here the email is the identifier the builder starts from, so it is required, while the phone
    // stays optional.
    var kiiUserBuilder = KiiUser.BuilderWithEmail(email);
    if (phone != null)
      kiiUserBuilder.SetGlobalPhone(phone);

    KiiUser user = kiiUserBuilder.Build();

    user.Register(password, userSigned);
  }

  public static void SignUpWithEmailOnly(string email, string password)
  {
    // Each of these shorthands calls one of the two builders, passing null for the fields it
    // leaves out.
    SignUpWithEmailAndPhone(email, null, password);
  }

  public static void SignUpWithNameAndEmail(string name, string email, string password)
  {
    SignUp(name, email, null, password);
  }

  public static void SignUpWithNameAndPhone(string name, string phone, string password)
  {
    SignUp(name, null, phone, password);
  }

  public static void SignUpWithNameOnly(string name, string password)
  {
    SignUp(name, null, null, password);
  }

  #endregion

  //************************************ USER LOGIN ************************************

  #region UserLogIn

  public static void Login(string name, string password)
  {
    // The name argument is passed to KiiUser.LogIn as the identifier; a successful login raises
    // OnUserLogged through userLogged.
    KiiUser.LogIn(name, password, userLogged);
  }

  public static void LoginWithToken(string token)
  {
    // A token login ends in the same callback and event as a password login.
    KiiUser.LoginWithToken(token, userLogged);
  }

  #endregion

  //************************************ USER CHANGE PASS ************************************

  #region USER CHANGE PASS

  public static void ChangePassword(string prevPass, string newPass)
  {
    KiiUser user = KiiUser.CurrentUser;

    // The SDK's static ChangePassword takes the new password first and the old one second, the
    // reverse of this method's parameter order.
    KiiUser.ChangePassword(newPass, prevPass, passwordChanged);
  }

  #endregion

  //************************************ USER RESET PASS ************************************

  #region USER RESET PASS

  public static void ResetPassword(string numberOrEmail, KiiUser.NotificationMethod method)
  {
    // The notification method decides how the reset is delivered, so numberOrEmail has to match
    // it, a phone number or an email address.
    KiiUser.ResetPassword(numberOrEmail, method, passwordReset);
  }

  #endregion

  //************************************ USER RESET PASS ************************************

  #region USER RESET PASS WITH PIN

  public static void CompletePinResetPassword(string number, string pin, string newPass)
  {
    // Sends the number, the PIN and the new password in one call; failures carry RESET_PASS_PIN.
    KiiUser.CompleteResetPassword(number, pin, newPass, passwordPinReset);
  }

  #endregion

  //************************************ USER DELETE ************************************

  #region USER DELETE

  public static void DeleteUser()
  {
    KiiUser user = KiiUser.CurrentUser;

    // Acts on KiiUser.CurrentUser, so a user must be logged in before this is called.
    user.Delete(userDeleted);
  }

  #endregion

  //************************************ USER CHANGE FIELDS ************************************

  #region USER CHANGE FIELDS

  public static void ChangeFields(string email, string phone, string displayname, string country)
  {

    // The identity builder is seeded with the current username, and email and phone are added on
    // top of it only when given.
    var identyData = IdentityData.Builder.CreateWithName(KiiUser.CurrentUser.Username);

    // Uses IsNullOrEmpty, unlike SignUp's null test, so an empty email or phone here is skipped
    // rather than sent.
    if (!String.IsNullOrEmpty(email))
      identyData.WithEmail(email);
    if (!String.IsNullOrEmpty(phone))
      identyData.WithPhone(phone);

    IdentityData id = identyData.Build();
    // Display name and country are put in UserFields only when non-empty; a field left unset here
    // is not part of the update.
    UserFields userFields = new UserFields();
    if (!String.IsNullOrEmpty(displayname))
      userFields.Displayname = displayname;
    if (!String.IsNullOrEmpty(country))
      userFields.Country = country;
    // Identity data and user fields go to the server in one Update, and the result reaches
    // OnUserFieldsChanged.
    KiiUser.CurrentUser.Update(id, userFields, userFieldsChanged);
  }


  #endregion

  //************************************ USER CHANGE CUSTOM FIELDS ************************************

  #region USER CHANGE CUSTOM FIELDS

  public static void CustomFields(string[] keys, object[] values, string[] removableKeys)
  {

    // Keys and values are paired by position, so values needs at least as many items as keys or
    // the indexing throws IndexOutOfRangeException. Example: keys {"level","score"} with values
    // {3, 120} sets level to 3 and score to 120.
    UserFields userFields = new UserFields();

    int i = 0;
    // A null keys array skips the loop, and values is then never read.
    if (keys != null)
      foreach (string s in keys)
      {
        userFields[s] = values[i];
        i++;
      }
    // Keys to delete are marked with RemoveFromServer in the same UserFields, so setting and
    // removing go out together in one Update.
    if (removableKeys != null)
      foreach (var v in removableKeys)
      {
        userFields.RemoveFromServer(v);
      }

    // Passing null identity data limits this update to the custom fields.
    KiiUser.CurrentUser.Update(null, userFields, customFieldsChanged);
  }

  public static void CustomFields(string[] keys, object[] values)
  {
    // Sets fields without removing any.
    CustomFields(keys, values, null);
  }

  public static void CustomFields(string[] removableKeys)
  {

    // Removes fields without setting any.
    CustomFields(null, null, removableKeys);

  }

  #endregion

  //************************************ USER FIND ************************************

  #region USER FIND

  public static void FindUserByUserName(string username)
  {
    // The three FindUserBy methods differ only in which identifier the SDK searches by; each
    // reports through userFound.
    KiiUser.FindUserByUserName(username, userFound);
  }

  public static void FindUserByPhone(string phone)
  {
    KiiUser.FindUserByPhone(phone, userFound);
  }

  public static void FindUserByEmail(string email)
  {
    KiiUser.FindUserByEmail(email, userFound);
  }

  public static void RetrieveUserWithUri(Uri uri)
  {
    // CreateByUri only builds a local reference; Refresh fetches the user's fields, and the inline
    // delegate then raises OnUserFound like userFound does.
    KiiUser user = KiiUser.CreateByUri(uri);

    user.Refresh(delegate (KiiUser usr, Exception e)
    {
      if (e != null)
      {
        DetailedError(e, ActionName.FIND_USER);
        return;
      }
      if (OnUserFound != null)
        OnUserFound(usr);
    }
);
  }

  public static void RetrieveUserWithID(string id)
  {
    // Same as RetrieveUserWithUri, starting from a user ID instead of a URI.
    KiiUser user = KiiUser.UserWithID(id);

    user.Refresh(delegate (KiiUser usr, Exception e)
    {
      if (e != null)
      {
        DetailedError(e, ActionName.FIND_USER);
        return;
      }
      if (OnUserFound != null)
        OnUserFound(usr);
    }
);
  }


  #endregion

  //************************************ GROUPS METHODS ************************************

  #region GROUPS

  public static void CreateGroup(string name, List<KiiUser> members)
  {
    // Kii.Group builds the group locally with its first members; the Save sends it to the server,
    // and the result reaches OnGroupCreated.
    KiiGroup group = Kii.Group(name, members);
    group.Save(groupCreated);

  }

  public static void CreateGroup(string name)
  {
    // Passes null members, so the group is created with no members listed beyond what the SDK adds
    // itself.
    CreateGroup(name, null);
  }

  public static void CreateGroupWithCustomID(string name, string id, List<KiiUser> members)
  {

    // RegisterGroupWithID takes the ID first and the name second, the reverse of this method's
    // parameters.
    KiiGroup.RegisterGroupWithID(id, name, members, groupRegistered);

  }

  public static void CreateGroupWithCustomID(string name, string id)
  {
    CreateGroupWithCustomID(name, id, null);
  }

  public static void RetrieveGroup(Uri uri)
  {

    // Both RetrieveGroup overloads build a local reference and Refresh it, ending in
    // OnGroupRetrieved.
    KiiGroup group = KiiGroup.CreateByUri(uri);

    group.Refresh(groupRetrieved);
  }

  public static void RetrieveGroup(string id)
  {
    KiiGroup group = KiiGroup.GroupWithID(id);

    group.Refresh(groupRetrieved);
  }

  public static void DeleteGroup(KiiGroup group)
  {

    // The result arrives through groupDeleted as a bare OnGroupDeleted.
    group.Delete(groupDeleted);
  }

  public static void ChangeGroupName(KiiGroup group, string newName)
  {

    // The renamed group reaches OnGroupNameChanged through groupNameChanged.
    group.ChangeName(newName, groupNameChanged);
  }

  public static void ListGroupsFromUser(KiiUser user)
  {
    // A null user falls back to the logged-in user.
    if (user == null)
      user = KiiUser.CurrentUser;

    if (user != null)
    {
      user.MemberOfGroups(groupsListed);
    }
    else
    {
      // With no user given and nobody logged in, the request is only logged: no SDK call is made,
      // and neither OnUserGroupsListed nor OnGotError is raised.
      Debug.Log("METEO XXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXX KiiUser.CurrentUser == null ");
    }
  }

  public static void ListGroupsFromUser()
  {
    ListGroupsFromUser(null);
  }

  public static void ListGroupsFromOwner(KiiUser user)
  {
    // Same fallback as ListGroupsFromUser, but with no user at all nothing happens, not even a log
    // line.
    if (user == null)
      user = KiiUser.CurrentUser;

    if (user != null)
    {
      user.OwnerOfGroups(ownerGroupsListed);
    }
  }

  // Overload
  public static void ListGroupsFromOwner()
  {
    ListGroupsFromOwner(null);
  }

  public static void ListGroupMembers(KiiGroup group)
  {

    // Members arrive through groupMembersListed as an IList of KiiUser.
    group.ListMembers(groupMembersListed);
  }

  public static void GetGroupOwner(KiiGroup group)
  {

    // group.Owner is a reference to the owner; Refresh loads its fields before OnGroupOwnerListed
    // is raised.
    KiiUser owner = group.Owner;

    owner.Refresh(groupOwnerListed);
  }

  public static void AddMemberToGroup(KiiGroup group, KiiUser user)
  {

    // AddUser stages the new member on this group object, and the Save below is what sends it; the
    // result reaches OnMemberAddedToGroup.
    group.AddUser(user);

    group.Save(groupMemberChanged);


  }

  public static void RemoveMemberFromGroup(KiiGroup group, KiiUser user)
  {

    // Like AddMemberToGroup, the removal is staged first and sent by the Save, ending in
    // OnMemberRemovedFromGroup.
    group.RemoveUser(user);

    group.Save(groupMemberRemoved);
  }

  #endregion

  //************************************ OBJECT METHODS ************************************


  #region OBJECTS

  public static void CreateObjectInAppBucket(string bucketName, string[] keys, object[] values)
  {
    // Kii.Bucket names an app-scope bucket; the new object is filled from keys and values before
    // being saved.
    KiiBucket appBucket = Kii.Bucket(bucketName);
    var newObj = appBucket.NewKiiObject();

    int i = 0;
    // Keys and values pair by position as in CustomFields; here keys may not be null, since
    // foreach over a null array throws. Example: keys {"name"} with values {"Ann"} gives an object
    // whose name is Ann.
    foreach (var v in keys)
    {
      newObj[v] = values[i];
      i++;
    }

    newObj.Save(objectCreated);
  }

  public static void CreateObjectInGroupBucket(string bucketName, KiiGroup group, string[] keys, object[] values)
  {
    // Same as CreateObjectInAppBucket, but the bucket belongs to the given group.
    KiiBucket groupBucket = group.Bucket(bucketName);
    var newObj = groupBucket.NewKiiObject();

    int i = 0;
    foreach (var v in keys)
    {
      newObj[v] = values[i];
      i++;
    }

    newObj.Save(objectCreatedInGroupBucket);
  }

  public static void CreateObjectInUserBucket(string bucketName, string[] keys, object[] values)
  {
    // The bucket belongs to the logged-in user, so a user must be logged in.
    KiiBucket userBucket = KiiUser.CurrentUser.Bucket(bucketName);
    var newObj = userBucket.NewKiiObject();

    int i = 0;
    foreach (var v in keys)
    {
      newObj[v] = values[i];
      i++;
    }

    newObj.Save(objectCreatedInUserBucket);
  }

  public static void RetrieveObjectsFromBucket(KiiQuery query, KiiBucket bucket, TypeOfBucket type)
  {
    // A null query is replaced by a KiiQuery with no clause, so the call asks the bucket for its
    // objects without a filter.
    if (query == null)
      query = new KiiQuery();

    // The callback captures bucket and type, so one Query call can report to whichever of three
    // events matches the bucket's scope.
    bucket.Query(query, delegate (KiiQueryResult<KiiObject> result, Exception e)
   {
     if (e != null)
     {
       DetailedError(e, ActionName.RETRIEVE_FROM_BUCKET);
       return;
     }

     // Only the app-bucket event passes the bucket name, which lets one handler tell several app
     // buckets apart.
     if (type.Equals(TypeOfBucket.APPLICATION))
     {
       if (OnObjectRetrievedFromAppBucket != null)
         OnObjectRetrievedFromAppBucket(result, bucket.Name);
     }
     else if (type.Equals(TypeOfBucket.GROUP))
     {
       if (OnObjectRetrievedFromGroupBucket != null)
         OnObjectRetrievedFromGroupBucket(result);
     }
     else if (type.Equals(TypeOfBucket.USER))
     {
       if (OnObjectRetrievedFromUserBucket != null)
         OnObjectRetrievedFromUserBucket(result);
     }
   }


  );
  }

  public static void RetrieveObjectsFromAppBucket(KiiQuery query, string bucket)
  {
    // The app, group and user retrieve methods only pick the bucket and its TypeOfBucket before
    // passing to RetrieveObjectsFromBucket.
    KiiBucket appBucket = Kii.Bucket(bucket);
    RetrieveObjectsFromBucket(query, appBucket, TypeOfBucket.APPLICATION);
  }

  public static void RetrieveObjectsFromAppBucket(string bucket)
  {
    RetrieveObjectsFromAppBucket(null, bucket);
  }

  public static void RetrieveObjectsFromGroupBucket(KiiQuery query, KiiGroup group, string bucket)
  {
    KiiBucket groupBucket = group.Bucket(bucket);
    RetrieveObjectsFromBucket(query, groupBucket, TypeOfBucket.GROUP);
  }

  public static void RetrieveObjectsFromGroupBucket(KiiGroup group, string bucket)
  {
    RetrieveObjectsFromGroupBucket(null, group, bucket);
  }

  public static void RetrieveObjectsFromUserBucket(KiiQuery query, string bucket)
  {
    KiiBucket userBucket = KiiUser.CurrentUser.Bucket(bucket);
    RetrieveObjectsFromBucket(query, userBucket, TypeOfBucket.USER);
  }

  public static void RetrieveObjectsFromUserBucket(string bucket)
  {
    RetrieveObjectsFromUserBucket(null, bucket);
  }

  public static void UploadBodyToObject(KiiObject obj, string filepath, string type)
  {
    // FileMode.Open needs the file to exist and throws FileNotFoundException before any upload
    // starts if it does not; type is the content type sent with the body.
    FileStream file = new FileStream(filepath, FileMode.Open);

    // objectUploaded reports the end of the upload and objectUploading its progress.
    obj.UploadBody(type, file, objectUploaded, objectUploading);
  }

  public static void UploadBodyToObject(KiiObject obj, Stream stream, string type)
  {

    // The caller supplies the stream and keeps charge of it; the same callbacks report progress
    // and completion.
    obj.UploadBody(type, stream, objectUploaded, objectUploading);
  }

  private static void CopyStream(Stream input, Stream output)
  {
    // Copies in 32 KB chunks until Read returns 0. Example: 70,000 bytes take three passes of
    // 32768, 32768 and 4464 bytes.
    byte[] buffer = new byte[32768];
    int read;
    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
    {
      // Read may return fewer bytes than the buffer holds, so only the count actually read is
      // written.
      output.Write(buffer, 0, read);
    }

  }

  public static void DownloadBodyFromObject(KiiObject obj)
  {
    // The body downloads into memory, and OnObjectDownloaded handlers get this MemoryStream;
    // objectDownloaded closes it after they return.
    var ms = new MemoryStream();

    obj.DownloadBody(ms, objectDownloaded, objectDownloading);
  }

  public static void DownloadBodyFromObject(KiiObject obj, string filepath)
  {
    // FileMode.Create makes the file or truncates an existing one; objectDownloaded closes the
    // stream when the download ends or fails.
    var fileStream = new FileStream(filepath, FileMode.Create);

    obj.DownloadBody(fileStream, objectDownloaded, objectDownloading);
  }

  public static void RemoveBodyFromObject(KiiObject obj)
  {
    // The result arrives as OnObjectDeleted through objectBodyDeleted.
    obj.DeleteBody(objectBodyDeleted);
  }

  public static void PublishObject(KiiObject obj)
  {

    // Publishes with no expiry; the URL reaches OnObjectPublished through publish.
    obj.PublishBody(publish);
  }

  public static void PublishObjectExpiresIn(KiiObject obj, int time)
  {

    // Same as PublishObject, with the expiry given as a time span; the SDK call sets its unit.
    obj.PublishBodyExpiresIn(time, publish);
  }

  public static void PublishObjectExpiresAt(KiiObject obj, DateTime date)
  {

    // Same as PublishObject, with the expiry given as a point in time.
    obj.PublishBodyExpiresAt(date, publish);
  }

  #endregion

  //************************************ APP PUSH NOTIFICATION ************************************

  #region App Push Notifications

  /// <summary>
  /// Subscribes to bucket.
  /// </summary>
  /// <param name="bucket">Bucket.</param>
  public static void SubscribeToBucket(KiiBucket bucket)
  {
    // The subscription belongs to the logged-in user's PushSubscription, so a user must be logged
    // in.
    KiiUser user = KiiUser.CurrentUser;

    KiiPushSubscription pushSubscription = user.PushSubscription;

    pushSubscription.Subscribe(bucket, bucketSubscribed);

  }

  public static void SubscribeToAppBucket(string bucket)
  {
    // The app, group and user wrappers differ only in the scope the bucket name is resolved in:
    // Kii for the app, the group, or the current user.
    KiiBucket appBucket = Kii.Bucket(bucket);

    SubscribeToBucket(appBucket);
  }

  public static void SubscribeToGroupBucket(string bucket, KiiGroup group)
  {
    KiiBucket groupBucket = group.Bucket(bucket);

    SubscribeToBucket(groupBucket);
  }

  public static void SubscribeToUserBucket(string bucket)
  {
    KiiBucket userBucket = KiiUser.CurrentUser.Bucket(bucket);

    SubscribeToBucket(userBucket);
  }




  /// <summary>
  /// Check if is subscribed to bucket.
  /// </summary>
  /// <param name="bucket">Bucket.</param>
  public static void CheckSubscriptionToBucket(KiiBucket bucket)
  {
    // The answer reaches OnBucketSubscriptionChecked as a bool through bucketSubscriptionChecked.
    KiiUser user = KiiUser.CurrentUser;

    KiiPushSubscription pushSubscription = user.PushSubscription;

    pushSubscription.IsSubscribed(bucket, bucketSubscriptionChecked);
  }

  public static void CheckSubscriptionToAppBucket(string bucket)
  {
    // Same scope choices as the subscribe wrappers.
    KiiBucket appBucket = Kii.Bucket(bucket);

    CheckSubscriptionToBucket(appBucket);
  }

  public static void CheckSubscriptionToGroupBucket(string bucket, KiiGroup group)
  {
    KiiBucket groupBucket = group.Bucket(bucket);

    CheckSubscriptionToBucket(groupBucket);
  }

  public static void CheckSubscriptionToUserBucket(string bucket)
  {
    KiiBucket userBucket = KiiUser.CurrentUser.Bucket(bucket);

    CheckSubscriptionToBucket(userBucket);
  }



  /// <summary>
  /// Unsubscribes from bucket.
  /// </summary>
  /// <param name="bucket">Bucket.</param>
  public static void UnsubscribeFromBucket(KiiBucket bucket)
  {
    // Removes the logged-in user's subscription; the result reaches OnBucketUnsubscribed.
    KiiUser user = KiiUser.CurrentUser;

    KiiPushSubscription pushSubscription = user.PushSubscription;

    pushSubscription.Unsubscribe(bucket, bucketUnsubscribed);
  }

  public static void UnsubscribeFromAppBucket(string bucket)
  {
    // Same scope choices as the subscribe wrappers.
    KiiBucket appBucket = Kii.Bucket(bucket);

    UnsubscribeFromBucket(appBucket);
  }

  public static void UnsubscribeFromGroupBucket(string bucket, KiiGroup group)
  {
    KiiBucket groupBucket = group.Bucket(bucket);

    UnsubscribeFromBucket(groupBucket);
  }

  public static void UnsubscribeFromUserBucket(string bucket)
  {
    KiiBucket userBucket = KiiUser.CurrentUser.Bucket(bucket);

    UnsubscribeFromBucket(userBucket);
  }


  #endregion

  //************************************ TOPICS METHODS *************************************

  #region Topics

  public static void CreateGroupTopic(string topicName, KiiGroup group)
  {
    // group.Topic only builds a reference; Save creates the topic, and the result reaches
    // OnGroupTopicCreated.
    KiiTopic topic = group.Topic(topicName);

    topic.Save(groupTopicCreated);
  }

  public static void CreateUserTopic(string topicName)
  {
    // Creates a topic owned by the logged-in user; the result reaches OnUserTopicCreated.
    KiiTopic topic = KiiUser.CurrentUser.Topic(topicName);

    topic.Save(userTopicCreated);
  }

  public static void GetAppTopics()
  {
    // Lists app-scope topics; the result reaches OnAppTopicListObtained.
    Kii.ListTopics(appTopicList);
  }

  public static void GetGroupTopics(KiiGroup group)
  {
    group.ListTopics(groupTopicList);
  }

  public static void GetUserTopics(KiiUser user)
  {
    // A null user falls back to the logged-in user; unlike ListGroupsFromUser there is no further
    // null test before the call.
    if (user == null)
      user = KiiUser.CurrentUser;

    user.ListTopics(userTopicList);

  }

  public static void GetUserTopics()
  {
    GetUserTopics(null);
  }

  public static void DeleteTopic(KiiTopic topic)
  {
    // The result reaches OnTopicDeleted through topicDeleted.
    topic.Delete(topicDeleted);
  }

  public static void TopicExists(KiiTopic topic)
  {
    // The result reaches OnTopicExistChecked through topicExists.
    topic.Exists(topicExists);
  }

  public static void SubscribeToTopic(KiiTopic topic)
  {
    // This KiiTopic overload reports through OnTopicSubscribed; the string overload further down
    // subscribes to a topic of the current user and raises no event, and overload resolution picks
    // one by argument type.
    KiiPushSubscription pushSubscription = KiiUser.CurrentUser.PushSubscription;

    pushSubscription.Subscribe(topic, topicSubscribed);
  }

  public static void SubscribeToAppTopic(string topicName)
  {
    // The app, group and user wrappers only resolve the topic name in their scope before
    // subscribing.
    KiiTopic topic = Kii.Topic(topicName);

    SubscribeToTopic(topic);
  }

  public static void SubscribeToGroupTopic(string topicName, KiiGroup group)
  {
    KiiTopic topic = group.Topic(topicName);

    SubscribeToTopic(topic);
  }

  public static void SubscribeToUserTopic(string topicName, KiiUser user)
  {
    // A null user falls back to the logged-in user, who is then both owner of the topic and
    // subscriber.
    if (user == null)
      user = KiiUser.CurrentUser;


    KiiTopic topic = user.Topic(topicName);

    SubscribeToTopic(topic);
  }

  public static void SubscribeToUserTopic(string topicName)
  {
    SubscribeToUserTopic(topicName, null);
  }

  public static void CheckSubscriptionToTopic(KiiTopic topic)
  {
    KiiUser user = KiiUser.CurrentUser;

    KiiPushSubscription pushSubscription = user.PushSubscription;

    // The answer reaches OnTopicSubscriptionChecked as a bool.
    pushSubscription.IsSubscribed(topic, topicSubscriptionChecked);
  }

  public static void CheckSubscriptionToAppTopic(string topicName)
  {
    // Same scope choices as the topic subscribe wrappers.
    KiiTopic topic = Kii.Topic(topicName);

    CheckSubscriptionToTopic(topic);
  }

  public static void CheckSubscriptionToGroupTopic(string topicName, KiiGroup group)
  {
    KiiTopic topic = group.Topic(topicName);

    CheckSubscriptionToTopic(topic);

  }

  public static void CheckSubscriptionToUserTopic(string topicName, KiiUser user)
  {
    // A null user falls back to the logged-in user.
    if (user == null)
      user = KiiUser.CurrentUser;


    KiiTopic topic = user.Topic(topicName);

    CheckSubscriptionToTopic(topic);
  }

  public static void CheckSubscriptionToUserTopic(string topicName)
  {
    CheckSubscriptionToUserTopic(topicName, null);
  }

  public static void UnsubscribeFromTopic(KiiTopic topic)
  {
    KiiUser user = KiiUser.CurrentUser;

    KiiPushSubscription pushSubscription = user.PushSubscription;

    // The result reaches OnTopicUnsubscribed through topicUnsubscribed.
    pushSubscription.Unsubscribe(topic, topicUnsubscribed);
  }

  public static void UnsubscribeFromAppTopic(string topicName)
  {
    // Same scope choices as the topic subscribe wrappers.
    KiiTopic topic = Kii.Topic(topicName);

    UnsubscribeFromTopic(topic);
  }

  public static void UnsubscribeFromGroupTopic(string topicName, KiiGroup group)
  {
    KiiTopic topic = group.Topic(topicName);

    UnsubscribeFromTopic(topic);
  }

  public static void UnsubscribeFromUserTopic(string topicName, KiiUser user)
  {
    // A null user falls back to the logged-in user.
    if (user == null)
      user = KiiUser.CurrentUser;


    KiiTopic topic = user.Topic(topicName);

    UnsubscribeFromTopic(topic);
  }

  public static void UnsubscribeFromUserTopic(string topicName)
  {
    UnsubscribeFromUserTopic(topicName, null);
  }

  public static void GrantTopicSubscriptionToAnyAuthenticatedUser(KiiTopic topic)
  {
    // Builds an ACL entry for the subscribe action with any authenticated user as subject and
    // saves it as a grant; only a failure is reported, through subscriptionSaved.
    topic.Acl(TopicAction.SUBSCRIBE_TO_TOPIC)
    .Subject(KiiAnyAuthenticatedUser.Get())
    .Save(ACLOperation.GRANT, subscriptionSaved);
  }

  public static void GrantTopicSendMessageToAnyAuthenticatedUser(KiiTopic topic)
  {
    // Same as the subscription grant, for sending messages to the topic; only failure is reported,
    // through sendMessageSaved.
    topic.Acl(TopicAction.SEND_MESSAGE_TO_TOPIC)
    .Subject(KiiAnyAuthenticatedUser.Get())
    .Save(ACLOperation.GRANT, sendMessageSaved);
  }

  public static void GrantTopicSubscriptionToSpecificUser(KiiTopic topic, KiiUser user)
  {
    // Grants subscription to one user instead of any authenticated user.
    topic.Acl(TopicAction.SUBSCRIBE_TO_TOPIC)
    .Subject(user)
    .Save(ACLOperation.GRANT, subscriptionSaved);
  }

  public static void GrantTopicSendMessageToSpecificUser(KiiTopic topic, KiiUser user)
  {
    // Grants sending to one user instead of any authenticated user.
    topic.Acl(TopicAction.SEND_MESSAGE_TO_TOPIC)
    .Subject(user)
    .Save(ACLOperation.GRANT, sendMessageSaved);
  }

  #endregion

  /// <summary>
  /// The bucket is made by saving an empty object into it; when autoSubscribe is set, the logged-in
  /// user is then subscribed to it. Neither step raises an event or calls DetailedError.
  /// </summary>
  public static void CreateBucket(string bucketname, bool autoSubscribe)
  {
    // The user is read before the asynchronous save, so the subscription goes to whoever was
    // logged in when the method was called.
    KiiUser user = KiiUser.CurrentUser;
    var bucket = Kii.Bucket(bucketname);
    var o = bucket.NewKiiObject();
    o.Save(
        (savedObj, e) =>
        {
          if (e != null)
          {
          }

          KiiPushSubscription ks = user.PushSubscription;
          if (autoSubscribe)
          {
            ks.Subscribe(bucket, (target, ex0) =>
            {
              if (ex0 != null)
              {
              }
            });
          }
        }
    );
  }

  /// <summary>
  /// This string overload checks the logged-in user's subscription first and subscribes only when
  /// the answer is false; results reach no event.
  /// </summary>
  public static void SubscribeToBucket(string bucketname)
  {
    KiiUser user = KiiUser.CurrentUser;
    KiiBucket bucket = Kii.Bucket(bucketname);

    KiiPushSubscription ps = user.PushSubscription;
    ps
    .IsSubscribed(
    bucket, (target, isSubscribed, e) =>
    {
      if (e != null)
      {
      }
      if (!isSubscribed)
      {
        ps.Subscribe(bucket, (target2, e1) =>
        {
          if (e1 != null)
          {
          }
        });
      }
    }
);
  }

  public static void SubscribeToBucketWithUsername(string username)
  {
    KiiUser user = KiiUser.CurrentUser;
    // The bucket name comes from the logged-in user's own name, lower-cased. Example: a user named
    // Alice subscribes to push_alice.
    string bucketchat = "push_" + user.Username.ToLower();
    KiiBucket bucket = Kii.Bucket(bucketchat);

    KiiPushSubscription ps = user.PushSubscription;
    ps
    .IsSubscribed(
    bucket, (target, isSubscribed, e) =>
    {
      if (e != null)
      {
      }
      if (!isSubscribed)
      {
        ps.Subscribe(bucket, (target2, e1) =>
        {
          if (e1 != null)
          {
          }
        });
      }
    }
);
  }

  public static void SendNotificationToUser(string username, string message)
  {
    // Writes a msg object into push_ plus the lower-cased username, the same name
    // SubscribeToBucketWithUsername builds. Example: username "Alice" or "alice" both target
    // push_alice, so that user's subscription sees the new object.
    string bucketchat = "push_" + username.ToLower();
    var o = Kii.Bucket(bucketchat).NewKiiObject();
    o["msg"] = message;

    o.Save(
        (savedObj, e) =>
        {
          if (e != null)
          {
          }

        }
    );
  }

  /// <summary>
  /// Chains three steps in nested callbacks: save a topic of the logged-in user, optionally grant
  /// sending to any authenticated user, then optionally subscribe. Failures are only logged, and
  /// the chain goes on after a failed step.
  /// </summary>
  public static void CreateTopic(string topicName, bool setACLpublic, bool subscribe)
  {
    KiiUser user = KiiUser.CurrentUser;
    // The subscription object is taken before the save so the later steps use the user who was
    // logged in at call time.
    KiiPushSubscription sub = user.PushSubscription;

    KiiTopic topic = KiiUser.CurrentUser.Topic(topicName);

    topic.Save(
        (target, e) =>
        {
          if (e != null)
          {
            Debug.Log("error topic" + e);
          }
          // The flags pick the chain: both true grant then subscribe from the grant's callback;
          // only setACLpublic grants; only subscribe subscribes at once; both false stop after the
          // save.
          if (setACLpublic)
            target.Acl(TopicAction.SEND_MESSAGE_TO_TOPIC)
            .Subject(KiiAnyAuthenticatedUser.Get())
            .Save(ACLOperation.GRANT, (savedAclEntry, e1) =>
            {
              if (e1 != null)
              {
                Debug.Log("error acl" + e1);
              }
              if (subscribe)
                sub.Subscribe(target, (target2, e2) =>
                {
                  if (e2 != null)
                  {
                    Debug.Log("error subs" + e2);
                  }

                });
            });
          else if (subscribe)
            sub.Subscribe(target, (target2, e2) =>
            {
              if (e2 != null)
              {
                Debug.Log("error subs" + e2);
              }

            });
        }
    );
  }

  /// <summary>
  /// Same chain as CreateTopic on a group topic; this overload only logs, while
  /// CreateGroupTopic(string, KiiGroup) reports through OnGroupTopicCreated and OnGotError.
  /// </summary>
  public static void CreateGroupTopic(KiiGroup group, string topicName, bool setACLpublic, bool subscribe)
  {
    KiiUser user = KiiUser.CurrentUser;
    KiiPushSubscription sub = user.PushSubscription;

    KiiTopic topic = group.Topic(topicName);

    topic.Save(
        (target, e) =>
        {
          if (e != null)
          {
            Debug.Log("error topic" + e);
          }
          if (setACLpublic)
            target.Acl(TopicAction.SEND_MESSAGE_TO_TOPIC)
            .Subject(KiiAnyAuthenticatedUser.Get())
            .Save(ACLOperation.GRANT, (savedAclEntry, e1) =>
            {
              if (e1 != null)
              {
                Debug.Log("error acl" + e1);
              }
              if (subscribe)
                sub.Subscribe(target, (target2, e2) =>
                {
                  if (e2 != null)
                  {
                    Debug.Log("error subs" + e2);
                  }

                });
            });
          else if (subscribe)
            sub.Subscribe(target, (target2, e2) =>
            {
              if (e2 != null)
              {
                Debug.Log("error subs" + e2);
              }

            });
        }
    );
  }

  /// <summary>
  /// Subscribes the logged-in user to a topic of their own; any result is dropped.
  /// </summary>
  public static void SubscribeToTopic(string topicName)
  {

    KiiUser user = KiiUser.CurrentUser;
    KiiPushSubscription subs = user.PushSubscription;

    KiiTopic topic = KiiUser.CurrentUser.Topic(topicName);
    subs.Subscribe(
        topic, (target, e) =>
        {
          if (e != null)
          {
          }

        }
    );
  }

  public static void SendMessageToTopic(KiiTopic topic, string title, string msg, string id, string from)
  {
    // The common payload carries title, vibrate, sound and msg for every push channel.
    KiiPushMessageData data = new KiiPushMessageData();
    data.Put("title", title);
    data.Put("vibrate", 1);
    data.Put("sound", 1);
    data.Put("msg", msg);

    // The GCM part is built with no settings of its own, so GCM receivers get only the common
    // payload.
    GCMMessage gcmMessage = GCMMessage.CreateBuilder().Build();

    APNSData apnsData = new APNSData();
    // APNS gets its own data dictionary beside the alert: From, MsgBody, Priority and Urgent.
    apnsData.Put("From", from).Put("MsgBody", msg).Put("Priority", 1).Put("Urgent", false);
    APNSMessage apnsMessage =
        APNSMessage.CreateBuilder().WithAlertBody(msg).
                    WithSound("default").WithAPNSData(apnsData).Build();

    // BuildWith takes the common payload and the GCM and APNS parts are attached to it; the send
    // result is dropped.
    KiiPushMessage message = KiiPushMessage.BuildWith(data).WithGCMMessage(gcmMessage).WithAPNSMessage(apnsMessage).Build();
    // Send the message

    topic.SendMessage(message, (pmsg, e) =>
    {
      if (e != null)
      {
      }
    });
  }

  public static void SendMessageToUserTopicWithID(string topicName, string title, string msg, string id, string from)
  {
    // The user is refreshed first so the topic is taken from the server's copy; a failed lookup is
    // reported as FIND_USER.
    KiiUser user = KiiUser.UserWithID(id);

    user.Refresh((userRefreshed, e) =>
    {
      if (e != null)
      {
        DetailedError(e, ActionName.FIND_USER);
        return;
      }

      // The payload below is built the same way as in SendMessageToTopic; only the lookup step
      // differs.
      KiiTopic topic = userRefreshed.Topic(topicName);

      KiiPushMessageData data = new KiiPushMessageData();
      data.Put("title", title);
      data.Put("vibrate", 1);
      data.Put("sound", 1);
      data.Put("msg", msg);

      GCMMessage gcmMessage = GCMMessage.CreateBuilder().Build();

      APNSData apnsData = new APNSData();
      apnsData.Put("From", from).Put("MsgBody", msg).Put("Priority", 1).Put("Urgent", false);
      APNSMessage apnsMessage =
          APNSMessage.CreateBuilder().WithAlertBody(msg).
                      WithSound("default").WithAPNSData(apnsData).Build();

      KiiPushMessage message = KiiPushMessage.BuildWith(data).WithGCMMessage(gcmMessage).WithAPNSMessage(apnsMessage).Build();

      topic.SendMessage(message, (pmsg, e1) =>
      {
        if (e1 != null)
        {
        }
      });
    });
  }

  public static void SendMessageToUserTopicWithUsername(string topicName, string title, string msg, string username, string from)
  {
    // Finds the target by username; a failed lookup is reported as FIND_USER, while the send
    // result is dropped.
    KiiUser.FindUserByUserName(username, (foundUser, e) =>
    {
      if (e != null)
      {
        DetailedError(e, ActionName.FIND_USER);
        return;
      }
      // Logs the found username and the topic name before the message is built.
      Debug.Log(foundUser.Username);
      KiiTopic topic = foundUser.Topic(topicName);
      Debug.Log(topic.Name);

      KiiPushMessageData data = new KiiPushMessageData();
      data.Put("title", title);
      data.Put("vibrate", 1);
      data.Put("sound", 1);
      data.Put("msg", msg);

      GCMMessage gcmMessage = GCMMessage.CreateBuilder().Build();

      APNSData apnsData = new APNSData();
      apnsData.Put("From", from).Put("MsgBody", msg).Put("Priority", 1).Put("Urgent", false);
      APNSMessage apnsMessage =
          APNSMessage.CreateBuilder().WithAlertBody(msg).
                      WithSound("default").WithAPNSData(apnsData).Build();

      KiiPushMessage message = KiiPushMessage.BuildWith(data).WithGCMMessage(gcmMessage).WithAPNSMessage(apnsMessage).Build();

      topic.SendMessage(message, (pmsg, e1) =>
      {
        if (e1 != null)
        {
        }
      });
    });
  }

  public static byte[] ReadFully(Stream input)
  {
    // Reads in 16 KB chunks until Read returns 0. Example: a 40,000-byte stream is read as 16384,
    // 16384 and 7232 bytes.
    byte[] buffer = new byte[16 * 1024];
    using (MemoryStream ms = new MemoryStream())
    {
      int read;
      while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
      {
        ms.Write(buffer, 0, read);
      }
      // ToArray copies only the bytes written, not the MemoryStream's spare capacity; the using
      // block disposes the MemoryStream, while the input stream stays open.
      return ms.ToArray();
    }
  }
  #region Check Validity

  private static bool IsUsernameValid(string name)
  {
    // The lookahead fixes the length at 3 to 64, and the rest allows only letters, digits, dot,
    // underscore and hyphen. Example: "ab" fails on length, "john doe" on the space, "john.doe"
    // passes. A null name makes IsMatch throw ArgumentNullException.
    System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex(@"^(?=.{3,64}$)([A-Za-z0-9._-])*$");

    if (r.IsMatch(name))
      return true;
    else
      return false;
  }

  private static bool IsDisplaynameValid(string name)
  {
    // Tests length alone, so an empty name passes and 51 characters fail.
    if (name.Length > 50)
      return false;
    else
      return true;
  }

  private static bool IsEmailValid(string email)
  {
    System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex(@"^([\w-\.]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([\w-]+\.)+))([a-zA-Z]{2,4}|[0-9]{1,3})(\]?)$");

    if (r.IsMatch(email))
      return true;
    else
      return false;
  }

  private static bool IsPasswordValid(string pass)
  {
    // Length must be 4 to 50, and each character must be printable ASCII from space to tilde; the
    // letter and digit ranges fall inside that range. Example: "abc" fails on length, "pass word!"
    // passes, and any accented letter fails.
    System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex(@"^(?=.{4,50}$)([A-Za-z0-9\u0020-\u007e])*$");

    if (r.IsMatch(pass))
      return true;
    else
      return false;
  }

  #endregion

  /// <summary>
  /// Sends a failed request again after five seconds, so a request that keeps failing, as with no
  /// network, is not sent again on every frame. It runs as a coroutine of the screen that started
  /// it, so closing that screen stops it; opening the screen loads again.
  /// </summary>
  public static IEnumerator RetryLater(Action request)
  {
    // The request runs once after the wait; the coroutine does not loop, so another retry has to
    // be started again.
    yield return new WaitForSeconds(5);
    request();
  }

  /// <summary>
  /// Called from most SDK callbacks with the tag of the failed request; a null exception is only
  /// logged and raises no OnGotError.
  /// </summary>
  public static void DetailedError(Exception e, ActionName action)
  {

    if (e == null)
      Debug.Log("-----------------------------------------------------Expection e is null");
    else
    {
      // Branches are tested in order: NetworkException, ConflictException, CloudException, then
      // anything else. An exception matching more than one type takes the first branch that
      // matches.
      if (e is NetworkException)
      {
        // The inner exception separates a timeout from other network failures, so listeners can
        // tell TIMEOUT from NETWORK_ERROR.
        if (((NetworkException)e).InnerException is System.TimeoutException)
        {
          Debug.Log("A network timeout occurred.");
          if (OnGotError != null)
            OnGotError(TypeOfError.TIMEOUT, action);
        }
        else
        {
          Debug.Log("A network error occurred.");
          if (OnGotError != null)
            OnGotError(TypeOfError.NETWORK_ERROR, action);
        }

      }
      else if (e is ConflictException)
      {

        // For SIGNUP and LOGIN a conflict is also written to the log. Listeners see
        // CONFLICT_EXCEPTION for every action.
        if (action == ActionName.SIGNUP)
          Debug.Log("Registration failed because the user already exists.");

        else if (action == ActionName.LOGIN)
          Debug.Log("Conflict error login");
        if (OnGotError != null)
          OnGotError(TypeOfError.CONFLICT_EXCEPTION, action);
      }
      else if (e is CloudException)
      {

        // As with conflicts, SIGNUP and LOGIN cloud errors are also logged. CLOUD_EXCEPTION
        // reaches OnGotError for every action.
        if (action == ActionName.SIGNUP)
          Debug.Log("Registration failed.");
        else if (action == ActionName.LOGIN)
          Debug.Log("User/Password not matching");
        if (OnGotError != null)
          OnGotError(TypeOfError.CLOUD_EXCEPTION, action);
      }
      else if (e != null)
      {
        // Logs the message with the action name, and listeners get UNEXPECTED_EXCEPTION for any
        // exception outside the three types above.
        Debug.Log("An unexpected exception occurred: " + e.Message + "XXXXXXXXX" + action.ToString());
        if (OnGotError != null)
          OnGotError(TypeOfError.UNEXPECTED_EXCEPTION, action);
      }
    }

  }


}
