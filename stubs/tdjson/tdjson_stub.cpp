// Stand-in for TDLib's JSON client library (libtdjson: td_create_client_id, td_send, td_receive,
// td_execute) and, behind it, the Telegram servers. It answers the requests TgArchive sends from a
// local account file (JSON, path in TG_STUB_ACCOUNT_FILE) in TDLib's shapes, serves that account's
// files from disk (or synthesizes them) into files_directory, and turns later edits of the account
// file into updateNewMessage / updateMessageContent / updateDeleteMessages. See README.md.
#include <netdb.h>
#include <nlohmann/json.hpp>
#include <poll.h>
#include <sys/socket.h>
#include <unistd.h>

#include <algorithm>
#include <cerrno>
#include <chrono>
#include <condition_variable>
#include <cstdlib>
#include <cstring>
#include <ctime>
#include <deque>
#include <filesystem>
#include <fstream>
#include <iostream>
#include <map>
#include <mutex>
#include <set>
#include <string>
#include <thread>
#include <vector>

using json = nlohmann::json;
namespace fs = std::filesystem;

namespace {

const char* const kMarker = "stub-session.json";  // in database_directory: "signed in", read at restart
const int64_t kChunk = 16 * 1024;                 // bytes copied per download step

struct FileDef { std::string source, dir, name; int64_t size = 0; };
struct Download { bool sync = false; json extra; };

struct Client {
  bool started = false, closed = false;
  std::string state = "authorizationStateWaitTdlibParameters", db_dir, files_dir, phone;
  std::set<int64_t> known_chats;                   // chats already sent by updateNewChat
  std::map<std::string, std::set<int64_t>> loaded;  // chat list -> chats loadChats has given out
  std::map<std::string, json> options;
  std::vector<json> proxies;
  int next_proxy = 1;
  std::map<int, Download> downloads;  // active downloads by file id
};

struct ChatDef { int64_t id = 0, order = 0; std::string title, username; json type; std::vector<int64_t> folders; int64_t unread = 0; };

struct Account {
  json me = nullptr, users = json::array(), folders = json::array();
  std::string phone, code, password, hint;
  std::vector<ChatDef> chats;
  std::map<int64_t, std::map<int64_t, json>> messages;  // chat -> message id -> message
  std::map<int64_t, json> emoji;                        // custom emoji id -> sticker
};

// Heap-held and never freed, so the detached worker never sees destroyed globals at process exit.
struct State {
  std::mutex mu;
  std::condition_variable cv;
  std::deque<std::string> outbox;
  std::string received;  // td_receive's result, valid until its next call
  std::map<int, Client> clients;
  int next_client = 0;
  Account acc;
  std::string acc_path;
  fs::file_time_type acc_mtime;
  std::map<std::string, int> file_ids;  // "chat:message:role" -> file id, stable across reloads
  std::map<int, FileDef> files;
  std::map<std::string, int64_t> edit_dates;  // edits seen in the account file without an edit_date
};
State& S = *new State;

json error(int code, const std::string& message) { return {{"@type", "error"}, {"code", code}, {"message", message}}; }
json ok() { return {{"@type", "ok"}}; }
json text(const std::string& t, json entities = json::array()) {
  return {{"@type", "formattedText"}, {"text", t}, {"entities", entities}};
}

int64_t num(const json& j, const char* key, int64_t fallback = 0) {
  auto it = j.find(key);
  if (it == j.end()) return fallback;
  if (it->is_number()) return it->get<int64_t>();
  if (it->is_string()) try { return std::stoll(it->get<std::string>()); } catch (...) {}
  return fallback;
}
std::string str(const json& j, const char* key, const std::string& fallback = "") {
  auto it = j.find(key);
  return it != j.end() && it->is_string() ? it->get<std::string>() : fallback;
}
std::string digits(const std::string& s) {
  std::string d;
  for (char ch : s) if (ch >= '0' && ch <= '9') d += ch;
  return d;
}
int64_t now() { return (int64_t)std::time(nullptr); }

// ---- files -------------------------------------------------------------------------------------

std::string local_path(const Client& c, int id) {
  const FileDef& f = S.files.at(id);
  return (fs::path(c.files_dir) / f.dir / (std::to_string(id) + "_" + f.name)).string();
}

json file_object(const Client& c, int id) {
  const FileDef& f = S.files.at(id);
  std::error_code ec;
  std::string path = c.files_dir.empty() ? "" : local_path(c, id);
  bool exists = !path.empty() && fs::exists(path, ec);
  int64_t have = exists ? (int64_t)fs::file_size(path, ec) : 0;
  return {{"@type", "file"}, {"id", id}, {"size", f.size}, {"expected_size", f.size},
          {"local", {{"@type", "localFile"}, {"path", exists ? path : ""}, {"can_be_downloaded", true},
                     {"can_be_deleted", exists}, {"is_downloading_active", c.downloads.count(id) > 0},
                     {"is_downloading_completed", exists && have >= f.size}, {"download_offset", 0},
                     {"downloaded_prefix_size", have}, {"downloaded_size", have}}},
          {"remote", {{"@type", "remoteFile"}, {"id", "STUBREMOTE" + std::to_string(id)},
                      {"unique_id", "STUBUNIQUE" + std::to_string(id)}, {"is_uploading_active", false},
                      {"is_uploading_completed", true}, {"uploaded_size", f.size}}}};
}

// Registers (or refreshes) the file a message part refers to; its local state is filled per client.
json file_ref(const std::string& key, const json& spec, const fs::path& base, const char* dir, const std::string& name) {
  int id = S.file_ids.emplace(key, (int)S.file_ids.size() + 1).first->second;
  FileDef& f = S.files[id];
  std::string path = str(spec, "path");
  f.source = path.empty() ? "" : (base / path).string();
  std::error_code ec;
  f.size = !f.source.empty() && fs::exists(f.source, ec) ? (int64_t)fs::file_size(f.source, ec) : num(spec, "size", 4096);
  f.dir = dir;
  f.name = fs::path(str(spec, "file_name", name)).filename().string();
  return {{"@type", "file"}, {"id", id}};
}

// Gives every file object in an outgoing object this client's local state.
void localize(json& j, const Client& c) {
  if (j.is_object()) {
    if (str(j, "@type") == "file" && S.files.count((int)num(j, "id"))) { j = file_object(c, (int)num(j, "id")); return; }
    for (auto& item : j.items()) localize(item.value(), c);
  } else if (j.is_array()) {
    for (auto& item : j) localize(item, c);
  }
}

void emit(int cid, json j, const json& extra = nullptr) {
  localize(j, S.clients[cid]);
  j["@client_id"] = cid;
  if (!extra.is_null()) j["@extra"] = extra;
  S.outbox.push_back(j.dump(-1, ' ', false, json::error_handler_t::replace));
  S.cv.notify_one();
}

// ---- the account file --------------------------------------------------------------------------

json user_object(const json& u) {
  std::string username = str(u, "username");
  return {{"@type", "user"}, {"id", num(u, "id")}, {"first_name", str(u, "first_name")}, {"last_name", str(u, "last_name")},
          {"usernames", username.empty() ? json(nullptr)
                        : json{{"@type", "usernames"}, {"active_usernames", {username}}, {"disabled_usernames", json::array()},
                               {"editable_username", username}}},
          {"phone_number", digits(str(u, "phone_number"))}, {"status", {{"@type", "userStatusEmpty"}}},
          {"profile_photo", nullptr}, {"is_contact", false}, {"is_verified", false}, {"is_premium", false},
          {"have_access", true}, {"type", {{"@type", "userTypeRegular"}}}, {"language_code", ""}};
}

json build_message(const ChatDef& chat, const json& m, int64_t me, const fs::path& base) {
  int64_t id = num(m, "id");
  std::string key = std::to_string(chat.id) + ":" + std::to_string(id) + ":";
  json caption = text(str(m, "caption")), content;
  if (m.contains("photo")) {
    const json& p = m["photo"];
    content = {{"@type", "messagePhoto"}, {"photo", {{"@type", "photo"}, {"has_stickers", false}, {"minithumbnail", nullptr},
               {"sizes", json::array({{{"@type", "photoSize"}, {"type", "x"}, {"photo", file_ref(key + "photo", p, base, "photos", "photo.jpg")},
                                       {"width", num(p, "width", 64)}, {"height", num(p, "height", 48)}, {"progressive_sizes", json::array()}}})}}},
               {"caption", caption}, {"show_caption_above_media", false}, {"has_spoiler", false}, {"is_secret", false}};
  } else if (m.contains("video")) {
    const json& v = m["video"];
    content = {{"@type", "messageVideo"}, {"video", {{"@type", "video"}, {"duration", num(v, "duration", 1)}, {"width", num(v, "width", 320)},
               {"height", num(v, "height", 240)}, {"file_name", str(v, "file_name", "video.mp4")}, {"mime_type", str(v, "mime_type", "video/mp4")},
               {"has_stickers", false}, {"supports_streaming", true}, {"minithumbnail", nullptr}, {"thumbnail", nullptr},
               {"video", file_ref(key + "video", v, base, "videos", "video.mp4")}}},
               {"alternative_videos", json::array()}, {"caption", caption}, {"show_caption_above_media", false},
               {"has_spoiler", false}, {"is_secret", false}};
  } else if (m.contains("document")) {
    const json& d = m["document"];
    content = {{"@type", "messageDocument"}, {"document", {{"@type", "document"}, {"file_name", str(d, "file_name", "document.bin")},
               {"mime_type", str(d, "mime_type", "application/octet-stream")}, {"minithumbnail", nullptr}, {"thumbnail", nullptr},
               {"document", file_ref(key + "document", d, base, "documents", "document.bin")}}}, {"caption", caption}};
  } else {
    content = {{"@type", "messageText"}, {"text", text(str(m, "text"), m.value("entities", json::array()))}, {"link_preview", nullptr}};
  }
  bool outgoing = m.value("outgoing", false), channel = chat.type.value("is_channel", false);
  json sender = m.contains("sender_user_id") || outgoing || !channel
      ? json{{"@type", "messageSenderUser"}, {"user_id", m.contains("sender_user_id") ? num(m, "sender_user_id")
                                                          : !outgoing && chat.type["@type"] == "chatTypePrivate" ? num(chat.type, "user_id") : me}}
      : json{{"@type", "messageSenderChat"}, {"chat_id", chat.id}};
  int64_t edit = num(m, "edit_date");
  if (!edit && S.edit_dates.count(key)) edit = S.edit_dates[key];
  return {{"@type", "message"}, {"id", id}, {"sender_id", sender}, {"chat_id", chat.id}, {"is_outgoing", outgoing},
          {"is_pinned", false}, {"can_be_saved", true}, {"is_channel_post", channel}, {"date", num(m, "date", 1735689600)},
          {"edit_date", edit}, {"forward_info", nullptr},
          {"interaction_info", m.contains("views") ? json{{"@type", "messageInteractionInfo"}, {"view_count", num(m, "views")},
                                                          {"forward_count", 0}, {"reply_info", nullptr}, {"reactions", nullptr}} : json(nullptr)},
          {"reply_to", nullptr},
          {"self_destruct_type", m.contains("self_destruct_time") ? json{{"@type", "messageSelfDestructTypeTimer"},
                                                                          {"self_destruct_time", num(m, "self_destruct_time")}} : json(nullptr)},
          {"self_destruct_in", 0}, {"auto_delete_in", 0},
          {"media_album_id", "0"}, {"content", content}, {"reply_markup", nullptr}};
}

Account parse_account(const json& j, const fs::path& base) {
  Account a;
  const json& u = j.value("user", json::object());
  a.me = user_object(u);
  a.phone = digits(str(u, "phone_number"));
  a.code = str(j, "code");
  a.password = str(j, "password");
  a.hint = str(j, "password_hint");
  for (const auto& other : j.value("users", json::array())) a.users.push_back(user_object(other));
  for (const auto& f : j.value("folders", json::array()))
    a.folders.push_back({{"@type", "chatFolderInfo"}, {"id", num(f, "id")},
                         {"name", {{"@type", "chatFolderName"}, {"text", text(str(f, "name"))}, {"animate_custom_emoji", false}}},
                         {"icon", {{"@type", "chatFolderIcon"}, {"name", "Custom"}}}, {"color_id", -1},
                         {"is_shareable", false}, {"has_my_invite_links", false}});
  const json chats = j.value("chats", json::array());
  for (size_t i = 0; i < chats.size(); i++) {
    const json& c = chats[i];
    ChatDef d;
    d.id = num(c, "id");
    d.title = str(c, "title", "Chat " + std::to_string(d.id));
    d.username = str(c, "username");
    d.unread = num(c, "unread_count");
    std::string type = str(c, "type", "supergroup");
    d.type = type == "private" ? json{{"@type", "chatTypePrivate"}, {"user_id", num(c, "user_id", d.id)}}
           : type == "basic"   ? json{{"@type", "chatTypeBasicGroup"}, {"basic_group_id", -d.id}}
                               : json{{"@type", "chatTypeSupergroup"}, {"supergroup_id", -d.id - 1000000000000LL},
                                      {"is_channel", type == "channel"}};
    for (const auto& f : c.value("folders", json::array())) d.folders.push_back(f.get<int64_t>());
    auto& ms = a.messages[d.id];
    for (const auto& m : c.value("messages", json::array())) ms[num(m, "id")] = build_message(d, m, num(a.me, "id"), base);
    int64_t last_date = ms.empty() ? 0 : num(ms.rbegin()->second, "date");
    d.order = num(c, "order", (last_date << 10) + (int64_t)(chats.size() - i));
    a.chats.push_back(d);
  }
  for (const auto& e : j.value("custom_emoji", json::array())) {
    int64_t id = num(e, "custom_emoji_id");
    a.emoji[id] = {{"@type", "sticker"}, {"id", id}, {"set_id", "0"}, {"width", 100}, {"height", 100}, {"emoji", str(e, "emoji", "🙂")},
                   {"format", {{"@type", "stickerFormatWebp"}}},
                   {"full_type", {{"@type", "stickerFullTypeCustomEmoji"}, {"custom_emoji_id", std::to_string(id)}, {"needs_repainting", false}}},
                   {"thumbnail", nullptr}, {"sticker", file_ref("emoji:" + std::to_string(id), e, base, "stickers", "sticker.webp")}};
  }
  return a;
}

const ChatDef* find_chat(const Account& a, int64_t id) {
  for (const auto& c : a.chats) if (c.id == id) return &c;
  return nullptr;
}

json positions(const ChatDef& d) {
  json p = json::array({{{"@type", "chatPosition"}, {"list", {{"@type", "chatListMain"}}}, {"order", std::to_string(d.order)},
                         {"is_pinned", false}, {"source", nullptr}}});
  for (int64_t f : d.folders)
    p.push_back({{"@type", "chatPosition"}, {"list", {{"@type", "chatListFolder"}, {"chat_folder_id", f}}},
                 {"order", std::to_string(d.order)}, {"is_pinned", false}, {"source", nullptr}});
  return p;
}

json last_message(int64_t chat) {
  auto& ms = S.acc.messages[chat];
  return ms.empty() ? json(nullptr) : ms.rbegin()->second;
}

json chat_object(const ChatDef& d, bool full) {
  return {{"@type", "chat"}, {"id", d.id}, {"type", d.type}, {"title", d.title}, {"photo", nullptr},
          {"last_message", full ? last_message(d.id) : json(nullptr)}, {"positions", full ? positions(d) : json::array()},
          {"unread_count", d.unread}, {"last_read_inbox_message_id", 0}, {"last_read_outbox_message_id", 0},
          {"message_auto_delete_time", 0}, {"has_protected_content", false}, {"draft_message", nullptr}};
}

// TDLib sends updateNewChat before it names a chat anywhere else; its position and last message follow.
void ensure_known(int cid, const ChatDef& d) {
  Client& c = S.clients[cid];
  if (!c.known_chats.insert(d.id).second) return;
  emit(cid, {{"@type", "updateNewChat"}, {"chat", chat_object(d, false)}});
  emit(cid, {{"@type", "updateChatLastMessage"}, {"chat_id", d.id}, {"last_message", last_message(d.id)}, {"positions", positions(d)}});
}

// Turns a changed account file (now in S.acc) into the updates Telegram would push to signed-in clients.
void diff(const Account& old) {
  const std::map<int64_t, json> none;
  for (const auto& d : S.acc.chats) {  // an edit the file gives no edit_date is dated now
    auto o = old.messages.find(d.id);
    if (o == old.messages.end()) continue;
    for (auto& [id, m] : S.acc.messages[d.id]) {
      auto before = o->second.find(id);
      if (before != o->second.end() && before->second["content"] != m["content"] && !num(m, "edit_date"))
        m["edit_date"] = S.edit_dates[std::to_string(d.id) + ":" + std::to_string(id) + ":"] = now();
    }
  }
  for (auto& [cid, c] : S.clients) {
    if (c.closed || c.state != "authorizationStateReady") continue;
    for (const auto& d : S.acc.chats) {
      // A chat this client has not been given yet arrives as it now is; a new one is announced.
      if (!c.known_chats.count(d.id)) {
        if (!find_chat(old, d.id) && c.loaded.count("main")) { ensure_known(cid, d); c.loaded["main"].insert(d.id); }
        continue;
      }
      const ChatDef* prev = find_chat(old, d.id);
      const auto& before = old.messages.count(d.id) ? old.messages.at(d.id) : none;
      const auto& after = S.acc.messages.at(d.id);
      if (prev && prev->title != d.title) emit(cid, {{"@type", "updateChatTitle"}, {"chat_id", d.id}, {"title", d.title}});
      for (const auto& [id, m] : after) {
        auto it = before.find(id);
        if (it == before.end()) emit(cid, {{"@type", "updateNewMessage"}, {"message", m}});
        else if (it->second["content"] != m["content"]) {
          emit(cid, {{"@type", "updateMessageContent"}, {"chat_id", d.id}, {"message_id", id}, {"new_content", m["content"]}});
          emit(cid, {{"@type", "updateMessageEdited"}, {"chat_id", d.id}, {"message_id", id}, {"edit_date", m["edit_date"]}, {"reply_markup", nullptr}});
        } else if (it->second["interaction_info"] != m["interaction_info"] && !m["interaction_info"].is_null())
          emit(cid, {{"@type", "updateMessageInteractionInfo"}, {"chat_id", d.id}, {"message_id", id}, {"interaction_info", m["interaction_info"]}});
      }
      json removed = json::array();
      for (const auto& [id, m] : before) if (!after.count(id)) removed.push_back(id);
      if (!removed.empty())
        emit(cid, {{"@type", "updateDeleteMessages"}, {"chat_id", d.id}, {"message_ids", removed}, {"is_permanent", true}, {"from_cache", false}});
      int64_t old_last = before.empty() ? 0 : before.rbegin()->first, new_last = after.empty() ? 0 : after.rbegin()->first;
      if (old_last != new_last)
        emit(cid, {{"@type", "updateChatLastMessage"}, {"chat_id", d.id}, {"last_message", last_message(d.id)}, {"positions", positions(d)}});
    }
  }
}

// Reads the account file when it (or TG_STUB_ACCOUNT_FILE) changed; a broken file keeps the last good one.
void reload() {
  const char* env = std::getenv("TG_STUB_ACCOUNT_FILE");
  std::string path = env ? env : "";
  std::error_code ec;
  auto mtime = fs::last_write_time(path, ec);
  if (path.empty() || ec || (path == S.acc_path && mtime == S.acc_mtime)) return;
  bool same_file = path == S.acc_path;
  S.acc_path = path;
  S.acc_mtime = mtime;
  std::ifstream in(path);
  json j = json::parse(in, nullptr, false);
  if (j.is_discarded() || !j.is_object()) { std::cerr << "tdjson stand-in: cannot parse " << path << "\n"; return; }
  Account old = std::move(S.acc);
  S.acc = parse_account(j, fs::path(path).parent_path());
  if (same_file) diff(old);
}

// ---- authorization -----------------------------------------------------------------------------

json state_object(const Client& c) {
  json s = {{"@type", c.state}};
  if (c.state == "authorizationStateWaitCode")
    s["code_info"] = {{"@type", "authenticationCodeInfo"}, {"phone_number", c.phone},
                      {"type", {{"@type", "authenticationCodeTypeSms"}, {"length", (int)S.acc.code.size()}}},
                      {"next_type", nullptr}, {"timeout", 0}};
  if (c.state == "authorizationStateWaitPassword")
    s.update({{"password_hint", S.acc.hint}, {"has_recovery_email_address", false}, {"has_passport_data", false},
              {"recovery_email_address_pattern", ""}});
  if (c.state == "authorizationStateWaitOtherDeviceConfirmation") s["link"] = "tg://login?token=c3RhbmQtaW4";
  return s;
}

void set_state(int cid, const std::string& state) {
  S.clients[cid].state = state;
  emit(cid, {{"@type", "updateAuthorizationState"}, {"authorization_state", state_object(S.clients[cid])}});
}

void enter_ready(int cid) {
  Client& c = S.clients[cid];
  std::ofstream(fs::path(c.db_dir) / kMarker) << json{{"user_id", num(S.acc.me, "id")}}.dump();
  emit(cid, {{"@type", "updateUser"}, {"user", S.acc.me}});
  for (const auto& u : S.acc.users) emit(cid, {{"@type", "updateUser"}, {"user", u}});
  if (!S.acc.folders.empty())
    emit(cid, {{"@type", "updateChatFolders"}, {"chat_folders", S.acc.folders}, {"main_chat_list_position", 0}, {"are_tags_enabled", false}});
  set_state(cid, "authorizationStateReady");
}

// testProxy: "" when a TCP connection to the proxy opens within the timeout, else why not. There is
// no Telegram server behind it to reach, so the proxy's own protocol is not spoken.
std::string connect_error(const std::string& server, int64_t port, double timeout) {
  addrinfo hints{}, *found = nullptr;
  hints.ai_socktype = SOCK_STREAM;
  if (getaddrinfo(server.c_str(), std::to_string(port).c_str(), &hints, &found) != 0) return "Failed to resolve host " + server;
  int err = EHOSTUNREACH;
  for (addrinfo* a = found; a && err != 0; a = a->ai_next) {
    int fd = socket(a->ai_family, SOCK_STREAM | SOCK_NONBLOCK, 0);
    if (fd < 0) continue;
    err = connect(fd, a->ai_addr, a->ai_addrlen) == 0 ? 0 : errno;
    if (err == EINPROGRESS) {
      pollfd p{fd, POLLOUT, 0};
      socklen_t size = sizeof err;
      err = poll(&p, 1, (int)(timeout * 1000)) == 1 && getsockopt(fd, SOL_SOCKET, SO_ERROR, &err, &size) == 0 ? err : ETIMEDOUT;
    }
    ::close(fd);
  }
  freeaddrinfo(found);
  return err == 0 ? "" : "Failed to connect to " + server + ":" + std::to_string(port) + ": " + std::strerror(err);
}

void close_client(int cid, bool log_out) {
  Client& c = S.clients[cid];
  set_state(cid, log_out ? "authorizationStateLoggingOut" : "authorizationStateClosing");
  c.downloads.clear();
  if (log_out) {  // TDLib destroys all local data of a logged-out account
    std::error_code ec;
    fs::remove(fs::path(c.db_dir) / kMarker, ec);
    if (!c.files_dir.empty()) fs::remove_all(c.files_dir, ec);
    set_state(cid, "authorizationStateClosing");
  }
  set_state(cid, "authorizationStateClosed");
  c.closed = true;
}

// ---- requests ----------------------------------------------------------------------------------

std::string list_key(const json& list) {
  return str(list, "@type") == "chatListFolder" ? "folder:" + std::to_string(num(list, "chat_folder_id")) : "main";
}

std::vector<const ChatDef*> chats_in(const std::string& list) {
  std::vector<const ChatDef*> result;
  for (const auto& d : S.acc.chats)
    if (list == "main" || std::find(d.folders.begin(), d.folders.end(), std::stoll(list.substr(7))) != d.folders.end())
      result.push_back(&d);
  std::sort(result.begin(), result.end(), [](auto* a, auto* b) { return a->order > b->order; });
  return result;
}

json get_option(const Client& c, const std::string& name) {
  const std::string prefix = "archive_download_state_";
  if (name.rfind(prefix, 0) == 0) {  // the archive's transfer sample for a file: bytes, part size, pending, ...
    int id = std::atoi(name.c_str() + prefix.size());
    if (!S.files.count(id) || c.files_dir.empty()) return {{"@type", "optionValueEmpty"}};
    int64_t have = num(file_object(c, id)["local"], "downloaded_size");
    json sample = {have, 0, kChunk, c.downloads.count(id) ? 1 : 0, 0, 0, (have + kChunk - 1) / kChunk, 0, c.downloads.count(id) ? 0 : -1};
    return {{"@type", "optionValueString"}, {"value", sample.dump()}};
  }
  auto it = c.options.find(name);
  if (it != c.options.end()) return it->second;
  if (name == "version") return {{"@type", "optionValueString"}, {"value", "1.8.0-stand-in"}};
  return {{"@type", "optionValueEmpty"}};
}

json message_or_null(int64_t chat, int64_t id) {
  auto& ms = S.acc.messages[chat];
  auto it = ms.find(id);
  return it == ms.end() ? json(nullptr) : it->second;
}

const std::set<std::string> kSupported = {
    "getAuthorizationState", "setTdlibParameters", "setAuthenticationPhoneNumber", "checkAuthenticationCode",
    "checkAuthenticationPassword", "requestQrCodeAuthentication", "setAuthenticationEmailAddress", "checkAuthenticationEmailCode",
    "logOut", "close", "setOption", "getOption", "getProxies", "addProxy", "editProxy", "disableProxy", "testProxy",
    "getMe", "getUser", "getChats", "loadChats", "getChat", "getChatHistory", "getMessage", "getMessages", "getMessageLink",
    "getCustomEmojiStickers", "getFile", "getRemoteFile", "downloadFile", "cancelDownloadFile", "deleteFile",
    "getFileDownloadedPrefixSize", "setArchiveDownloadSegments"};

// Returns the reply, or null when it comes later (a synchronous downloadFile, testProxy).
json handle(int cid, const json& q, const json& extra) {
  Client& c = S.clients[cid];
  const std::string t = str(q, "@type");
  if (!kSupported.count(t)) return error(400, "Method not supported by the stand-in");
  if (c.closed) return error(500, "Request aborted");
  const std::string& st = c.state;
  if (t == "getAuthorizationState") return state_object(c);
  if (t == "setOption") { c.options[str(q, "name")] = q.value("value", json{{"@type", "optionValueEmpty"}}); return ok(); }
  if (t == "getOption") return get_option(c, str(q, "name"));
  if (t == "close") { close_client(cid, false); return ok(); }
  if (t == "testProxy") {  // needs no parameters, as in TDLib; answered from its own thread once the connection is tried
    json proxy = q.value("proxy", json::object());
    std::thread([cid, extra, server = str(proxy, "server"), port = num(proxy, "port"), timeout = q.value("timeout", 10.0)] {
      std::string failure = connect_error(server, port, timeout);
      std::lock_guard<std::mutex> lock(S.mu);
      emit(cid, failure.empty() ? ok() : error(400, failure), extra);
    }).detach();
    return nullptr;
  }
  if (t == "setTdlibParameters") {
    if (st != "authorizationStateWaitTdlibParameters") return error(400, "Unexpected setTdlibParameters");
    if (num(q, "api_id") <= 0) return error(400, "Valid api_id must be provided. Can be obtained at https://my.telegram.org");
    if (str(q, "api_hash").empty()) return error(400, "Valid api_hash must be provided. Can be obtained at https://my.telegram.org");
    c.db_dir = str(q, "database_directory", "tdlib");
    c.files_dir = str(q, "files_directory", c.db_dir);
    std::error_code ec;
    fs::create_directories(c.db_dir, ec);
    fs::create_directories(c.files_dir, ec);
    if (ec) return error(400, "Can't create directory: " + ec.message());
    if (fs::exists(fs::path(c.db_dir) / kMarker)) enter_ready(cid);
    else set_state(cid, "authorizationStateWaitPhoneNumber");
    emit(cid, {{"@type", "updateConnectionState"}, {"state", {{"@type", "connectionStateReady"}}}});
    return ok();
  }
  if (st == "authorizationStateWaitTdlibParameters")
    return error(400, "Initialization parameters are needed: call setTdlibParameters first");
  // Proxies may be set before authorization.
  if (t == "getProxies") return {{"@type", "addedProxies"}, {"proxies", c.proxies}};
  if (t == "addProxy" || t == "editProxy") {
    json* target = nullptr;
    for (auto& p : c.proxies) if (t == "editProxy" && num(p, "id") == num(q, "proxy_id")) target = &p;
    if (t == "editProxy" && !target) return error(400, "Proxy not found");
    if (q.value("enable", false)) for (auto& p : c.proxies) p["is_enabled"] = false;
    if (!target) { c.proxies.push_back({{"@type", "addedProxy"}, {"id", c.next_proxy++}, {"last_used_date", 0}}); target = &c.proxies.back(); }
    target->update({{"is_enabled", q.value("enable", false)}, {"comment", str(q, "comment")}, {"proxy", q.value("proxy", json(nullptr))}});
    return *target;
  }
  if (t == "disableProxy") { for (auto& p : c.proxies) p["is_enabled"] = false; return ok(); }
  if (t == "setAuthenticationPhoneNumber") {
    if (st != "authorizationStateWaitPhoneNumber" && st != "authorizationStateWaitOtherDeviceConfirmation")
      return error(400, "Call to setAuthenticationPhoneNumber unexpected");
    std::string phone = digits(str(q, "phone_number"));
    if (phone.empty() || S.acc.me.is_null() || (!S.acc.phone.empty() && phone != S.acc.phone)) return error(400, "PHONE_NUMBER_INVALID");
    c.phone = phone;
    set_state(cid, "authorizationStateWaitCode");
    return ok();
  }
  if (t == "requestQrCodeAuthentication") {
    if (st != "authorizationStateWaitPhoneNumber" && st != "authorizationStateWaitOtherDeviceConfirmation")
      return error(400, "Call to requestQrCodeAuthentication unexpected");
    set_state(cid, "authorizationStateWaitOtherDeviceConfirmation");
    return ok();
  }
  if (t == "checkAuthenticationCode") {
    if (st != "authorizationStateWaitCode") return error(400, "Call to checkAuthenticationCode unexpected");
    if (str(q, "code") != S.acc.code) return error(400, "PHONE_CODE_INVALID");
    if (!S.acc.password.empty()) set_state(cid, "authorizationStateWaitPassword");
    else enter_ready(cid);
    return ok();
  }
  if (t == "checkAuthenticationPassword") {
    if (st != "authorizationStateWaitPassword") return error(400, "Call to checkAuthenticationPassword unexpected");
    if (str(q, "password") != S.acc.password) return error(400, "PASSWORD_HASH_INVALID");
    enter_ready(cid);
    return ok();
  }
  if (t == "setAuthenticationEmailAddress" || t == "checkAuthenticationEmailCode") return error(400, "Call to " + t + " unexpected");
  if (t == "logOut") { close_client(cid, true); return ok(); }
  if (st != "authorizationStateReady") return error(401, "Unauthorized");

  if (t == "getMe") return S.acc.me;
  if (t == "getUser") {
    if (num(q, "user_id") == num(S.acc.me, "id")) return S.acc.me;
    for (const auto& u : S.acc.users) if (num(u, "id") == num(q, "user_id")) return u;
    return error(400, "User not found");
  }
  if (t == "loadChats" || t == "getChats") {
    std::string list = list_key(q.value("chat_list", json::object()));
    int64_t limit = num(q, "limit", 100);
    if (limit <= 0) return error(400, "Parameter limit must be positive");
    auto chats = chats_in(list);
    auto& loaded = c.loaded[list];
    int64_t given = 0;
    for (auto* d : chats)
      if (given < limit && !loaded.count(d->id)) { ensure_known(cid, *d); loaded.insert(d->id); given++; }
    if (t == "loadChats") return given ? ok() : error(404, "Not Found");
    json ids = json::array();
    for (auto* d : chats) if (loaded.count(d->id) && (int64_t)ids.size() < limit) ids.push_back(d->id);
    return {{"@type", "chats"}, {"total_count", chats.size()}, {"chat_ids", ids}};
  }
  if (t == "getCustomEmojiStickers") {
    json stickers = json::array();
    for (const auto& id : q.value("custom_emoji_ids", json::array())) {
      auto it = S.acc.emoji.find(id.is_string() ? std::stoll(id.get<std::string>()) : id.get<int64_t>());
      if (it != S.acc.emoji.end()) stickers.push_back(it->second);
    }
    return {{"@type", "stickers"}, {"stickers", stickers}};
  }
  if (t == "getChat" || t == "getChatHistory" || t == "getMessage" || t == "getMessages" || t == "getMessageLink") {
    const ChatDef* d = find_chat(S.acc, num(q, "chat_id"));
    if (!d) return error(400, "Chat not found");
    ensure_known(cid, *d);
    if (t == "getChat") return chat_object(*d, true);
    if (t == "getChatHistory") {
      int64_t from = num(q, "from_message_id"), offset = num(q, "offset"), limit = num(q, "limit");
      if (limit <= 0) return error(400, "Parameter limit must be positive");
      if (offset > 0) return error(400, "Parameter offset must be non-positive");
      if (offset <= -limit) return error(400, "Parameter offset must be greater than -limit");
      const auto& ms = S.acc.messages[d->id];
      std::vector<const json*> newest_first;
      for (auto it = ms.rbegin(); it != ms.rend(); ++it) newest_first.push_back(&it->second);
      int64_t start = 0;  // the first message older than from_message_id; a negative offset adds newer ones
      while (from && start < (int64_t)newest_first.size() && num(*newest_first[start], "id") >= from) start++;
      json batch = json::array();
      for (int64_t i = std::max<int64_t>(0, start + offset); i < (int64_t)newest_first.size() && (int64_t)batch.size() < std::min<int64_t>(limit, 100); i++)
        batch.push_back(*newest_first[i]);
      return {{"@type", "messages"}, {"total_count", ms.size()}, {"messages", batch}};
    }
    if (t == "getMessages") {
      json list = json::array();
      for (const auto& id : q.value("message_ids", json::array()))
        list.push_back(message_or_null(d->id, id.is_string() ? std::stoll(id.get<std::string>()) : id.get<int64_t>()));
      return {{"@type", "messages"}, {"total_count", list.size()}, {"messages", list}};
    }
    json m = message_or_null(d->id, num(q, "message_id"));
    if (t == "getMessage") return m.is_null() ? error(404, "Not Found") : m;
    if (m.is_null()) return error(400, "Message not found");
    if (d->type["@type"] != "chatTypeSupergroup") return error(400, "Message links are available only for messages in supergroups and channel chats");
    std::string path = d->username.empty() ? "c/" + std::to_string(num(d->type, "supergroup_id")) : d->username;
    return {{"@type", "messageLink"}, {"link", "https://t.me/" + path + "/" + std::to_string(num(q, "message_id") >> 20)},
            {"is_public", !d->username.empty()}};
  }
  if (t == "getRemoteFile") {
    std::string remote = str(q, "remote_file_id");
    for (const auto& [id, f] : S.files) if (remote == "STUBREMOTE" + std::to_string(id)) return file_object(c, id);
    return error(400, "Wrong remote file identifier specified");
  }
  // The rest address a file by id.
  int id = (int)num(q, "file_id");
  if (!S.files.count(id)) return error(404, "File not found");
  if (t == "getFile") return file_object(c, id);
  if (t == "getFileDownloadedPrefixSize") {
    int64_t have = num(file_object(c, id)["local"], "downloaded_prefix_size");
    return {{"@type", "fileDownloadedPrefixSize"}, {"size", std::max<int64_t>(0, have - num(q, "offset"))}};
  }
  if (t == "setArchiveDownloadSegments") return ok();
  if (t == "cancelDownloadFile") { c.downloads.erase(id); emit(cid, {{"@type", "updateFile"}, {"file", file_object(c, id)}}); return ok(); }
  if (t == "deleteFile") {
    c.downloads.erase(id);
    std::error_code ec;
    fs::remove(local_path(c, id), ec);
    emit(cid, {{"@type", "updateFile"}, {"file", file_object(c, id)}});
    return ok();
  }
  // downloadFile: the worker copies it in chunks, sending updateFile after each.
  int64_t priority = num(q, "priority");
  if (priority < 1 || priority > 32) return error(400, "Download priority must be between 1 and 32");
  json file = file_object(c, id);
  if (file["local"]["is_downloading_completed"]) return file;
  bool sync = q.value("synchronous", false);
  c.downloads[id] = {sync, extra};
  return sync ? json(nullptr) : file_object(c, id);
}

// Copies one chunk of every active download, and notices account file changes.
void worker() {
  for (int tick = 0;; tick++) {
    std::this_thread::sleep_for(std::chrono::milliseconds(25));
    std::lock_guard<std::mutex> lock(S.mu);
    if (tick % 20 == 0) reload();
    for (auto& [cid, c] : S.clients) {
      for (auto it = c.downloads.begin(); it != c.downloads.end();) {
        int id = it->first;
        const FileDef& f = S.files.at(id);
        std::string dest = local_path(c, id);
        std::error_code ec;
        fs::create_directories(fs::path(dest).parent_path(), ec);
        int64_t have = fs::exists(dest, ec) ? (int64_t)fs::file_size(dest, ec) : 0;
        std::string chunk((size_t)std::min(kChunk, std::max<int64_t>(0, f.size - have)), '\0');
        std::ifstream src(f.source, std::ios::binary);
        if (!(src && src.seekg(have).read(chunk.data(), (std::streamsize)chunk.size())))  // no source: synthesized bytes
          for (size_t i = 0; i < chunk.size(); i++) chunk[i] = (char)((id * 131 + have + (int64_t)i) * 7 & 0xFF);
        std::ofstream(dest, std::ios::binary | std::ios::app).write(chunk.data(), (std::streamsize)chunk.size());
        bool done = have + (int64_t)chunk.size() >= f.size;
        Download d = it->second;
        if (done) it = c.downloads.erase(it); else ++it;
        emit(cid, {{"@type", "updateFile"}, {"file", file_object(c, id)}});
        if (done && d.sync) emit(cid, file_object(c, id), d.extra);
      }
    }
  }
}

}  // namespace

extern "C" {

__attribute__((visibility("default"))) int td_create_client_id() {
  static std::once_flag started;
  std::call_once(started, [] { std::thread(worker).detach(); });
  std::lock_guard<std::mutex> lock(S.mu);
  int id = ++S.next_client;
  S.clients[id];
  return id;
}

__attribute__((visibility("default"))) void td_send(int client_id, const char* request) {
  std::lock_guard<std::mutex> lock(S.mu);
  json q = json::parse(request ? request : "", nullptr, false);
  json extra = q.is_object() && q.contains("@extra") ? q["@extra"] : json(nullptr);
  if (!S.clients.count(client_id)) return;
  if (!q.is_object()) { emit(client_id, error(400, "Failed to parse JSON object as TDLib request")); return; }
  reload();
  Client& c = S.clients[client_id];
  // A client says nothing until its first request; then its authorization state comes first.
  if (!c.started) { c.started = true; emit(client_id, {{"@type", "updateAuthorizationState"}, {"authorization_state", state_object(c)}}); }
  json reply;
  try { reply = handle(client_id, q, extra); }
  catch (const std::exception& e) { reply = error(400, std::string("Failed to parse JSON object as TDLib request: ") + e.what()); }
  if (!reply.is_null()) emit(client_id, reply, extra);
}

__attribute__((visibility("default"))) const char* td_receive(double timeout) {
  std::unique_lock<std::mutex> lock(S.mu);
  if (!S.cv.wait_for(lock, std::chrono::duration<double>(timeout), [] { return !S.outbox.empty(); })) return nullptr;
  S.received = std::move(S.outbox.front());
  S.outbox.pop_front();
  return S.received.c_str();
}

__attribute__((visibility("default"))) const char* td_execute(const char* request) {
  thread_local std::string result;
  json q = json::parse(request ? request : "", nullptr, false);
  std::string t = q.is_object() ? str(q, "@type") : "";
  json reply = t == "setLogVerbosityLevel" || t == "setLogStream" ? ok()
             : t == "getLogVerbosityLevel" ? json{{"@type", "logVerbosityLevel"}, {"verbosity_level", 0}}
             : error(400, "The method can't be executed synchronously");
  if (q.is_object() && q.contains("@extra")) reply["@extra"] = q["@extra"];
  result = reply.dump();
  return result.c_str();
}

}  // extern "C"
