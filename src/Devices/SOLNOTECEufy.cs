/*
 * Connects to Eufy robot vacuums two ways: robots the cloud marks as cloud-only are driven over
 * one shared MQTT link, and all others over a per-robot Tuya link on the local network. Link
 * merges robots from a saved JSON list and the cloud account into one table keyed by robot id,
 * saves that table back through onToken, and creates an EufyVacuum for each robot. UDP broadcasts,
 * and a single configured address when there is exactly one candidate, supply the addresses that
 * local robots need before they can be linked. Tuya link callbacks are marshalled through
 * OnUIThread; MQTT callbacks are not. linkLock serializes Link and the MQTT retry, stateLock
 * guards the shared dictionaries and the MQTT link, and where both are taken linkLock comes first.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace SOLNOTEC.Devices {
  public class SOLNOTECEufy : SOLNOTECBaseActions {

    /// <summary>
    /// linkLock serializes whole connect attempts; stateLock guards robots, tuyaLinks, Devices and
    /// mqttLink, and outgoing callbacks, sends and Dispose calls on links are made after it is
    /// released.
    /// </summary>
    private readonly object linkLock = new object(), stateLock = new object();
    private readonly EufyCloud cloud = new EufyCloud();
    /// <summary>
    /// Robot records keyed by id, merged from saved and cloud data and serialized back out by
    /// saveRobots.
    /// </summary>
    private readonly Dictionary<string, EufyRobotInfo> robots = new Dictionary<string, EufyRobotInfo>();
    private readonly Dictionary<string, EufyTuyaLink> tuyaLinks = new Dictionary<string, EufyTuyaLink>();
    private EufyMqttLink mqttLink;
    private SOLNOTECUdpListener listenerA, listenerB, listenerC;
    private SOLNOTECTimer mqttRetryTimer;
    private string loginEmail = string.Empty, loginPassword = string.Empty;
    private List<string> addressList = new List<string>();
    /// <summary>
    /// Volatile because it is read outside both locks, and in-flight work checks it again so
    /// nothing new is created after Dispose.
    /// </summary>
    private volatile bool disposed;
    public Action<string> onToken;
    public Action<EufyVacuum, string> onAlert;
    private Dictionary<string, EufyVacuum> devices = new Dictionary<string, EufyVacuum>();
    private bool refused;

    public Dictionary<string, EufyVacuum> Devices {
      get {
        return devices;
      }
      private set {
        devices = value;
      }
    }

    public bool wasRefused {
      get {
        return refused;
      }
      private set {
        refused = value;
      }
    }

    /// <summary>
    /// Read only when a Tuya link is created, so a change reaches only links created after it.
    /// </summary>
    private int robotPortValue = EufyTuyaLink.cPort;
    private int mqttPortValue = 8883;

    public int robotPort {
      get {
        return robotPortValue;
      }
      set {
        robotPortValue = value;
      }
    }

    public int mqttPort {
      get {
        return mqttPortValue;
      }
      set {
        mqttPortValue = value;
      }
    }

    public string cloudAddress {
      get {
        return cloud.cloudAddress;
      }
      set {
        cloud.cloudAddress = value ?? string.Empty;
      }
    }

    public SOLNOTECEufy() {
    }

    public void setConsole(Action<string> console) {
      onConsole = console;
      onConsole?.Invoke(af.ld(-2099750278));
      cloud.onConsole = console;
      lock (stateLock) {
        if(mqttLink != null) {
          mqttLink.onConsole = console;
        }
        foreach(var l in tuyaLinks.Values) {
          l.setConsole(console);
        }
        foreach(var v in Devices.Values) {
          v.onConsole = console;
        }
      }
    }

    /// <summary>
    /// Uses a throwaway EufyCloud, so checking credentials leaves the session and settings of the
    /// main cloud field untouched.
    /// </summary>
    public bool? checkLogin(string email, string password) {
      onConsole?.Invoke(af.ld(-2099750320) + email);
      using EufyCloud cloud = new EufyCloud {
        onConsole = onConsole, onException = onException, cloudAddress = cloudAddress };
      return cloud.checkLogin(email, password);
    }

    /// <summary>
    /// Returns false if disposed, refused, or an exception occurs. A login that fails without
    /// refusal still returns true and marks the instance linked and online, so saved local robots
    /// keep working. The robots table survives between calls and each call merges into it.
    /// </summary>
    public bool Link(string email, string password, IEnumerable<string> addresses, string saved = "") {
      onConsole?.Invoke(af.ld(-2099750359) + email);
      lock(linkLock) {
        if(disposed) {
          return false;
        }
        try {
          onBegin?.Invoke();
          wasRefused = false;
          // Trims, drops blanks and removes duplicates, so { " A ", "", null, "A" } becomes { "A"
          // }.
          addressList = (addresses ?? new string[0]).Select(x => (x ?? string.Empty).Trim()).
            Where(x => x.Length > 0).Distinct().ToList();
          cloud.onConsole = onConsole;
          cloud.onException = onException;
          // Saved data is merged before signing in, so cloud data merged afterwards with fresh set
          // wins over saved values.
          loadSaved(saved);
          JObject? mqttInfo = null;
          loginEmail = (email ?? string.Empty).Trim();
          loginPassword = password ?? string.Empty;
          mqttRetryTimer?.Dispose();
          mqttRetryTimer = null;
          if(loginEmail.Length > 0 && loginPassword.Length > 0) {
            if(cloud.signIn(loginEmail, loginPassword)) {
              List<EufyRobotInfo> read = cloud.readRobots();
              lock(stateLock) {
                foreach(EufyRobotInfo r in read) {
                  mergeRobot(r, true);
                }
              }
              // MQTT details are fetched only when at least one robot is cloud-only.
              if(read.Any(x => x.cloud)) {
                mqttInfo = cloud.readMqttInfo();
              }
            }
            else if(cloud.wasRefused) {
              wasRefused = true;
              onInvalidLogin?.Invoke();
              onError?.Invoke(cloud.lastError);
            }
            else {
              onError?.Invoke(af.ld(-2099750344) + cloud.lastError + af.ld(-2099750393));
            }
          }
          saveRobots();
          if(disposed) {
            return false;
          }
          isLinked = true;
          isOnline = true;
          startDiscovery();
          foreach(EufyRobotInfo r in robotList()) {
            addDevice(r);
          }
          assignAddresses();
          foreach(EufyRobotInfo r in robotList().Where(x => !x.cloud)) {
            linkLocal(r);
          }
          if(mqttInfo != null) {
            linkMqtt(mqttInfo);
          }
          else if(!wasRefused) {
            if(robotList().Any(x => x.cloud)) {
              lock(stateLock) {
                if(!disposed) {
                  // The timer calls retryMqtt until a link is made or the login is refused; it is
                  // created under stateLock after checking disposed, so Dispose cannot miss it.
                  mqttRetryTimer = new SOLNOTECTimer(retryMqtt, 300.0, true, false);
                }
              }
            }
          }
          foreach(EufyRobotInfo r in robotList().Where(x => !x.cloud && x.ip.Length == 0)) {
            onError?.Invoke(af.ld(-2099750426) + displayName(r) + af.ld(-2099750450));
          }
          foreach(EufyRobotInfo r in robotList().Where(x => x.ip.Length > 0)) {
            onConsole?.Invoke(af.ld(-2099750472) + displayName(r) + af.ld(-2099750524));
          }
          // Succeeds unless the login was refused; the platform reports an empty robot list.
          return !wasRefused;
        }
        catch(Exception ex) {
          onException?.Invoke(af.ld(-2099750619), ex);
          return false;
        }
      }
    }

    /// <summary>
    /// A null or empty string is a no-op; malformed JSON is reported and leaves the table
    /// unchanged.
    /// </summary>
    private void loadSaved(string saved) {
      onConsole?.Invoke(af.ld(-2099750603));
      if(string.IsNullOrEmpty(saved)) {
        return;
      }
      try {
        List<EufyRobotInfo> read =
          JsonConvert.DeserializeObject<List<EufyRobotInfo>>(saved) ?? new List<EufyRobotInfo>();
        lock(stateLock) {
          foreach(var r in read) {
            mergeRobot(r, false);
          }
        }
      }
      catch(Exception ex) {
        onException?.Invoke(af.ld(-2099750603), ex);
      }
    }

    /// <summary>
    /// An unknown id is inserted as given. For a known id, only non-empty fields overwrite. A saved
    /// localKey fills only an empty key while a fresh one always replaces it, and the cloud flag
    /// comes only from fresh data.
    /// </summary>
    private void mergeRobot(EufyRobotInfo robot, bool fresh) {
      if(robot == null || string.IsNullOrEmpty(robot.id)) {
        return;
      }
      if(!robots.TryGetValue(robot.id, out EufyRobotInfo? e)) {
        robots[robot.id] = robot;
        return;
      }
      if(robot.localKey.Length > 0 && (fresh || e.localKey.Length == 0)) {
        e.localKey = robot.localKey;
      }
      if(robot.name.Length > 0) {
        e.name = robot.name;
      }
      if(robot.model.Length > 0) {
        e.model = robot.model;
      }
      if(robot.firmware.Length > 0) {
        e.firmware = robot.firmware;
      }
      if(robot.dps.Length > 0) {
        e.dps = robot.dps;
      }
      if(robot.ip.Length > 0) {
        e.ip = robot.ip;
      }
      if(robot.version.Length > 0) {
        e.version = robot.version;
      }
      if(robot.deviceModel.Length > 0) {
        e.deviceModel = robot.deviceModel;
      }
      if(fresh) {
        e.cloud = robot.cloud;
      }
    }

    private void saveRobots() {
      onConsole?.Invoke(af.ld(-2099750651));
      try {
        string text;
        lock(stateLock) {
          // Serialized under the lock, then handed to onToken outside it so the callback can call
          // back into this class.
          text = JsonConvert.SerializeObject(robots.Values.ToList());
        }
        onToken?.Invoke(text);
      }
      catch(Exception ex) {
        onException?.Invoke(af.ld(-2099750651), ex);
      }
    }

    /// <summary>
    /// onAdd fires only for a newly created vacuum; a known one just receives the updated info.
    /// </summary>
    private void addDevice(EufyRobotInfo robot) {
      EufyVacuum? vac = null;
      bool added = false;
      lock(stateLock) {
        if(disposed) {
          return;
        }
        if(!Devices.TryGetValue(robot.id, out vac)) {
          vac = new EufyVacuum(robot);
          vac.onConsole = onConsole;
          vac.onException = onException;
          vac.onAlert = (v, alert) => onAlert?.Invoke(v, alert);
          Devices[robot.id] = vac;
          added = true;
        }
        else {
          vac.setInfo(robot);
        }
        // Rebound on every call, so commands follow the robot's current cloud flag and link.
        vac.send = d => sendCommand(vac, d);
      }
      if(added) {
        onAdd?.Invoke(vac);
      }
    }

    /// <summary>
    /// Cloud robots publish by deviceModel, falling back to model; returns false when no MQTT link
    /// exists yet or no Tuya link exists for a local robot.
    /// </summary>
    private bool sendCommand(EufyVacuum vac, JObject data) {
      if(vac.info.cloud) {
        return mqttLink?.publish(vac.info.deviceModel.Length > 0 ? vac.info.deviceModel : vac.info.model, vac.info.id,
          data) ?? false;
      }
      EufyTuyaLink? link;
      lock(stateLock) {
        tuyaLinks.TryGetValue(vac.info.id, out link);
      }
      return link?.control(data) ?? false;
    }

    private void startDiscovery() {
      onConsole?.Invoke(af.ld(-2099750635));
      // listenerA marks discovery as started, so repeated Link calls do not open the ports again.
      if(listenerA != null || disposed) {
        return;
      }
      listenerA = createListener(6666);
      listenerB = createListener(6667);
      listenerC = createListener(7000);
    }

    private SOLNOTECUdpListener createListener(int port) {
      SOLNOTECUdpListener listener = new SOLNOTECUdpListener(port) {
        traceRx = false, onConsole = onConsole, onException = onException,
        onDataBytes = onBroadcast };
      listener.Start();
      return listener;
    }

    /// <summary>
    /// Broadcasts for unknown ids, cloud robots or an address already on record are ignored.
    /// Otherwise the new address is stored, saved and used to relink. A payload without an address
    /// field falls back to the sender's address.
    /// </summary>
    private void handleBroadcast(IPEndPoint sender, byte[] data) {
      try {
        string? text = TuyaCodec.decodeBroadcast(data);
        if(text == null) {
          return;
        }
        JObject json = JObject.Parse(text);
        string id = EufyText.str(json[af.ld(-2099750681)] ?? json[af.ld(-2099750672)]);
        string ip = EufyText.str(json[af.ld(-2099750660)]);
        if(ip.Length == 0) {
          ip = sender.Address.ToString();
        }
        EufyRobotInfo? known;
        string ver;
        lock(stateLock) {
          if(!robots.TryGetValue(id, out known) || known.cloud || known.ip == ip) {
            return;
          }
          known.ip = ip;
          ver = EufyText.str(json[af.ld(-2099750713)]);
          // The version is taken only when it equals one of two accepted values; otherwise the
          // stored version is kept.
          if(ver == af.ld(-2099750699) || ver == af.ld(-2099750689)) {
            known.version = ver;
          }
        }
        onConsole?.Invoke(af.ld(-2099750472) + displayName(known) + af.ld(-2099750743) + ip + af.ld(-2099750783) +
          known.version + af.ld(-2099750765));
        saveRobots();
        linkLocal(known);
      }
      catch(Exception ex) {
        onException?.Invoke(af.ld(-2099750757), ex);
      }
    }

    /// <summary>
    /// Guessing is done only when it is unambiguous: with one unclaimed address A and one local
    /// robot lacking an address, that robot gets A. With two such robots and any unclaimed address,
    /// the counts are only logged.
    /// </summary>
    private void assignAddresses() {
      lock(stateLock) {
        List<string> watched = addressList.Where(isUnclaimed).ToList();
        List<EufyRobotInfo> noIp = robots.Values.Where(x => (!x.cloud) && x.ip.Length == 0).ToList();
        if(watched.Count == 1 && noIp.Count == 1) {
          noIp[0].ip = watched[0];
          return;
        }
        if(watched.Count > 0 && noIp.Count > 1) {
          onConsole?.Invoke(string.Format(af.ld(-2099750802), noIp.Count, watched.Count));
        }
      }
    }

    /// <summary>
    /// Needs a local key, an address and an existing vacuum. A link whose key differs from the
    /// robot's is replaced; one with a matching key is reused and linked to the current address.
    /// </summary>
    private void linkLocal(EufyRobotInfo robot) {
      onConsole?.Invoke(string.Format(af.ld(-2099750858), robot));
      if(disposed || robot.cloud || robot.localKey.Length == 0 || robot.ip.Length == 0) {
        return;
      }
      EufyTuyaLink? stale = null;
      EufyTuyaLink? link;
      EufyVacuum? vac;
      lock(stateLock) {
        if(disposed || (!Devices.TryGetValue(robot.id, out vac))) {
          return;
        }
        if(tuyaLinks.TryGetValue(robot.id, out link) && link.key != robot.localKey) {
          stale = link;
          tuyaLinks.Remove(robot.id);
          link = null;
        }
        if(link == null) {
          // A stored version, from a broadcast or the link itself, takes priority over the default
          // for the model.
          string version = robot.version.Length > 0 ? robot.version : EufyModels.find(robot.model).tuyaVersion;
          link = new EufyTuyaLink(robot.id, robot.localKey, version) { port = robotPort, onConsole = onConsole,
            onException = onException, onReady = b => onTuyaReady(robot, vac, b),
            onDps = d => onTuyaDps(robot, vac, d),
            onVersion = v => onTuyaVersion(robot, vac, v) };
          tuyaLinks[robot.id] = link;
        }
      }
      // The replaced link is disposed outside stateLock, after the new one is in the table.
      stale?.Dispose();
      vac.Address = robot.ip;
      link.Link(robot.ip);
    }

    /// <summary>
    /// Runs from the retry timer. A refused login stops the timer; a failed sign-in or missing MQTT
    /// details leaves it running for another attempt.
    /// </summary>
    private void retryMqtt() {
      onConsole?.Invoke(af.ld(-2099750898));
      if(disposed || (mqttLink?.isReady ?? false)) {
        return;
      }
      lock(linkLock) {
        if(!cloud.signIn(loginEmail, loginPassword)) {
          if(cloud.wasRefused) {
            mqttRetryTimer?.Dispose();
            onInvalidLogin?.Invoke();
          }
          return;
        }
        JObject? mqttInfo = cloud.readMqttInfo();
        if(mqttInfo == null) {
          return;
        }
        mqttRetryTimer?.Dispose();
        linkMqtt(mqttInfo);
      }
    }

    /// <summary>
    /// One MQTT link is created lazily and reused; each call registers every cloud robot before
    /// connecting with the cloud's openudid and mqttPort.
    /// </summary>
    private void linkMqtt(JObject mqttInfo) {
      onConsole?.Invoke(af.ld(-2099750940));
      EufyMqttLink link;
      lock(stateLock) {
        if(disposed) {
          return;
        }
        if(mqttLink == null) {
          mqttLink = new EufyMqttLink();
          mqttLink.onConsole = onConsole;
          mqttLink.onException = onException;
          mqttLink.onReady = onMqttReady;
          mqttLink.onDps = onMqttDps;
          mqttLink.onRefused = onMqttRefused;
        }
        link = mqttLink;
      }
      foreach(EufyRobotInfo r in robotList().Where(x => x.cloud)) {
        link.watch(r.deviceModel.Length > 0 ? r.deviceModel : r.model, r.id);
      }
      link.Link(mqttInfo, cloud.openudid, onConsole, mqttPort);
    }

    /// <summary>
    /// Returns a copy taken under the lock, so callers can loop without holding stateLock while
    /// callbacks change the table.
    /// </summary>
    private List<EufyRobotInfo> robotList() {
      lock(stateLock) {
        return robots.Values.ToList();
      }
    }

    private List<EufyVacuum> vacuumList() {
      lock(stateLock) {
        return Devices.Values.ToList();
      }
    }

    private static string displayName(EufyRobotInfo robot) {
      return robot.name.Length > 0 ? robot.name : robot.id;
    }

    /// <summary>
    /// disposed is set and the links detached under the lock, so concurrent work sees the flag or
    /// finds nothing to use; the links, listeners and timer are then disposed outside it.
    /// </summary>
    public override void Dispose() {
      onConsole?.Invoke(af.ld(-2099750920));
      List<EufyTuyaLink> links;
      EufyMqttLink? mqtt;
      lock(stateLock) {
        disposed = true;
        links = tuyaLinks.Values.ToList();
        tuyaLinks.Clear();
        mqtt = mqttLink;
        mqttLink = null;
      }
      listenerA?.Dispose();
      listenerB?.Dispose();
      listenerC?.Dispose();
      mqttRetryTimer?.Dispose();
      foreach(EufyTuyaLink l in links) {
        l.Dispose();
      }
      mqtt?.Dispose();
      cloud.Dispose();
      base.Dispose();
    }

    private void onBroadcast(IPEndPoint sender, byte[] data) {
      handleBroadcast(sender, data);
    }

    /// <summary>
    /// Reads robots without locking; the only caller here, assignAddresses, already holds
    /// stateLock.
    /// </summary>
    private bool isUnclaimed(string ip) {
      return !robots.Values.Any(x => x.ip == ip);
    }

    private void onTuyaReady(EufyRobotInfo robot, EufyVacuum vac, bool ready) {
      OnUIThread(() => {
        vac.setOnline(ready);
        onUpdate?.Invoke(vac);
      });
    }

    private void onTuyaDps(EufyRobotInfo robot, EufyVacuum vac, JObject data) {
      OnUIThread(() => {
        if(vac.apply(data)) {
          onUpdate?.Invoke(vac);
        }
      });
    }

    /// <summary>
    /// Records a version reported by the link and saves only when it differs from the stored one.
    /// </summary>
    private void onTuyaVersion(EufyRobotInfo robot, EufyVacuum vac, string ver) {
      OnUIThread(() => {
        bool changed;
        lock(stateLock) {
          changed = robots.ContainsKey(robot.id) && robots[robot.id].version != ver;
          if(changed) {
            robots[robot.id].version = ver;
          }
        }
        if(changed) {
          saveRobots();
        }
      });
    }

    /// <summary>
    /// The shared MQTT link's state applies to every cloud vacuum at once.
    /// </summary>
    private void onMqttReady(bool online) {
      foreach(EufyVacuum vac in vacuumList().Where(x => x.info.cloud)) {
        vac.setOnline(online);
        onUpdate?.Invoke(vac);
      }
    }

    /// <summary>
    /// Payloads for ids with no vacuum are dropped; onUpdate fires only when apply reports a
    /// change.
    /// </summary>
    private void onMqttDps(string id, JObject payload) {
      EufyVacuum? vac;
      lock(stateLock) {
        Devices.TryGetValue(id, out vac);
      }
      if((vac != null) && vac.apply(payload)) {
        onUpdate?.Invoke(vac);
      }
    }

    private void onMqttRefused(string id) {
      onError?.Invoke(af.ld(-2099750963) + id + af.ld(-2099751037));
    }
  }
}
