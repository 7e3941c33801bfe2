#!/usr/bin/env python3
"""Stand-in for an ESP8266 sensor node (the device itself, which is not here).

It connects to the Esp8266 driver's TCP gateway, asks for a node id (again every 2 s while the
gateway answers 65535, i.e. while inclusion mode is off), presents one sensor of a given device
type, then sends values for it every few seconds and prints each command the gateway sends.

Frame (both directions, little-endian):
    Sender u16 | Sensor u8 | Command u8 | Type u8 | Length u8 | Payload (ASCII, Length bytes)

Example:
    python3 stubs/esp8266_node.py --port 37602 --device-type TemperatureSensor --values 21.5,22.0
"""
import argparse
import queue
import socket
import struct
import sys
import threading
import time

C_PRESENTATION, C_SET, C_INTERNAL = 0, 1, 3
V_TEMP, V_HUM, V_DIGITAL_INPUT, V_DIGITAL_OUTPUT, V_DOOR, V_VAR3, I_ID_REQUEST, I_ID_RESPONSE = range(8)
NO_ID = 65535
DEVICE_TYPES = ["Unknown", "PushButton", "DigitalInput", "DigitalOutput", "LeakSensor",
                "TemperatureSensor", "HumiditySensor"]
VALUE_TYPE = {"TemperatureSensor": V_TEMP, "HumiditySensor": V_HUM, "DigitalOutput": V_DIGITAL_OUTPUT}
NAMES = {V_TEMP: "temperature", V_HUM: "humidity", V_DIGITAL_INPUT: "digital input",
         V_DIGITAL_OUTPUT: "digital output", V_DOOR: "door", V_VAR3: "battery",
         I_ID_REQUEST: "id request", I_ID_RESPONSE: "id response"}


def frame(sender, sensor, command, type_, payload=""):
    data = payload.encode("ascii")
    return struct.pack("<HBBBB", sender, sensor, command, type_, len(data)) + data


def read_exact(sock, n):
    data = b""
    while len(data) < n:
        chunk = sock.recv(n - len(data))
        if not chunk:
            return None
        data += chunk
    return data


def reader(sock, replies):
    while True:
        header = read_exact(sock, 6)
        if header is None:
            print("gateway closed the connection", flush=True)
            replies.put(None)
            return
        sender, sensor, command, type_, length = struct.unpack("<HBBBB", header)
        payload = (read_exact(sock, length) or b"").decode("ascii")
        if command == C_INTERNAL and type_ == I_ID_RESPONSE:
            replies.put(int(payload))
        else:
            print("received: node %d sensor %d command %d %s = %s"
                  % (sender, sensor, command, NAMES.get(type_, type_), payload), flush=True)


def main():
    parser = argparse.ArgumentParser(description="Stand-in ESP8266 node")
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=37602)
    parser.add_argument("--node-id", type=int, help="use this id instead of asking for one")
    parser.add_argument("--sensor", type=int, default=0)
    parser.add_argument("--device-type", default="TemperatureSensor", choices=DEVICE_TYPES)
    parser.add_argument("--values", default="21.5", help="comma-separated values, sent in turn")
    parser.add_argument("--battery", help="battery level sent after each value")
    parser.add_argument("--interval", type=float, default=5.0)
    parser.add_argument("--count", type=int, default=0, help="values to send, 0 = no end")
    args = parser.parse_args()

    sock = socket.create_connection((args.host, args.port))
    replies = queue.Queue()
    threading.Thread(target=reader, args=(sock, replies), daemon=True).start()

    node_id = args.node_id
    while node_id is None:
        sock.sendall(frame(NO_ID, 0, C_INTERNAL, I_ID_REQUEST))
        try:
            given = replies.get(timeout=5)
        except queue.Empty:
            given = NO_ID
        if given is None:
            return 1
        if given != NO_ID:
            node_id = given
        else:
            print("no id given (inclusion mode off?), asking again", flush=True)
            time.sleep(2)
    print("node id %d, address N%dS%d" % (node_id, node_id, args.sensor), flush=True)

    sock.sendall(frame(node_id, args.sensor, C_PRESENTATION, DEVICE_TYPES.index(args.device_type)))
    values = args.values.split(",")
    value_type = VALUE_TYPE.get(args.device_type, V_DIGITAL_INPUT)
    sent = 0
    try:
        while args.count == 0 or sent < args.count:
            value = values[sent % len(values)]
            sock.sendall(frame(node_id, args.sensor, C_SET, value_type, value))
            print("sent %s = %s" % (NAMES[value_type], value), flush=True)
            if args.battery:
                sock.sendall(frame(node_id, 0, C_INTERNAL, V_VAR3, args.battery))
            sent += 1
            time.sleep(args.interval)
    except KeyboardInterrupt:
        pass
    except OSError as e:
        print("connection lost: %s" % e, flush=True)
        return 1
    sock.close()
    return 0


if __name__ == "__main__":
    sys.exit(main())
